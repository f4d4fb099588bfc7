/*
 * A WPF view model for one screen that moves raw-material labels into a target depot and a
 * machine, and can undo those moves. The labels come from incoming raw-material movement rows of
 * the chosen season whose ADRESKODU is empty. Picking a season reloads two lists: labels still to
 * move and dump records already made. A move runs in one SaveChanges: it inserts a new
 * HammaddeDokum movement row that points back to its source through AktarimId, and it marks the
 * source row so it drops out of the first list. Undo soft-deletes the dump row and clears the mark
 * on the source. The constructor must load machines before it preselects one, because the
 * preselection returns early when the machine list is empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Keeps two views of the pending labels: the full season list in _tumAktarilacaklar and the
    /// filtered Aktarilacaklar shown on screen. Totals and the search summary always follow the
    /// filtered view.
    /// </summary>
    public class HammaddeDokumViewModel : BaseViewModel
    {
        /// <summary>
        /// This shared context is used only to read the depot criterion. Each transfer and each
        /// undo opens its own short-lived context instead.
        /// </summary>
        private readonly IxvonorDbContext _context;

        // Tüm aktarılacak etiketler (client tarafında arama filtreleniyor)
        private readonly List<HammaddeDokumEtiketDto> _tumAktarilacaklar = new List<HammaddeDokumEtiketDto>();

        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private SezonDisplayItem _seciliSezon;
        private ObservableCollection<DepoDto> _depolar;
        private DepoDto _seciliHedefDepo;
        private ObservableCollection<HammaddeDokumEtiketDto> _aktarilacaklar;
        private ObservableCollection<HammaddeDokumKayitDto> _aktarilanlar;
        private HammaddeDokumEtiketDto _seciliAktarilacakEtiket;
        private HammaddeDokumKayitDto _seciliAktarilanKayit;
        private string _etiketArama;

        #region Properties

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        /// <summary>
        /// Any non-null assignment reloads both lists, even if the same season is assigned again.
        /// LoadSezonlar and SezonSec depend on this to fill the screen. Assigning null changes only
        /// the field and leaves the old lists showing.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // Pending labels load before the finished records. Both loads end in
                // ToplamlariHesapla, so the totals are complete once the second load has run.
                if (value != null)
                {
                    LoadAktarilacaklar();
                    LoadAktarilanlar();
                }
            }
        }

        public ObservableCollection<DepoDto> Depolar
        {
            get => _depolar;
            set { _depolar = value; OnPropertyChanged(nameof(Depolar)); }
        }

        /// <summary>
        /// A plain setter. Transfers read this value when they run, so changing the depot does not
        /// need to refresh any command.
        /// </summary>
        public DepoDto SeciliHedefDepo
        {
            get => _seciliHedefDepo;
            set { _seciliHedefDepo = value; OnPropertyChanged(nameof(SeciliHedefDepo)); }
        }

        /// <summary>Etiket No / Stok Kodu / Stok Adı için anlık (client-side) filtre</summary>
        public string EtiketArama
        {
            get => _etiketArama;
            set
            {
                // Assigning the same text again is ignored, so a repeated clear or a binding echo
                // does not rebuild the list.
                if (_etiketArama == value) return;
                _etiketArama = value;
                OnPropertyChanged(nameof(EtiketArama));
                AktarilacaklariFiltrele();
            }
        }

        /// <summary>"X / Y etiket" özeti — arama kutusunun altında gösterilir</summary>
        public string AramaOzeti =>
            string.IsNullOrWhiteSpace(EtiketArama) ? "" :
            $"{Aktarilacaklar?.Count ?? 0} / {_tumAktarilacaklar.Count} etiket";

        /// <summary>
        /// AktarilacaklariFiltrele clears and refills this same instance instead of replacing it.
        /// The setter here runs only once, in the constructor.
        /// </summary>
        public ObservableCollection<HammaddeDokumEtiketDto> Aktarilacaklar
        {
            get => _aktarilacaklar;
            set { _aktarilacaklar = value; OnPropertyChanged(nameof(Aktarilacaklar)); }
        }

        public ObservableCollection<HammaddeDokumKayitDto> Aktarilanlar
        {
            get => _aktarilanlar;
            set { _aktarilanlar = value; OnPropertyChanged(nameof(Aktarilanlar)); }
        }

        /// <summary>
        /// Only one of the two lists can have a selection at a time, because each setter clears the
        /// other selection. That keeps it clear whether AKTAR or GERİ AL applies.
        /// </summary>
        public HammaddeDokumEtiketDto SeciliAktarilacakEtiket
        {
            get => _seciliAktarilacakEtiket;
            set
            {
                _seciliAktarilacakEtiket = value;
                OnPropertyChanged(nameof(SeciliAktarilacakEtiket));
                // Clearing the other selection calls its setter with null, and that setter does
                // not write back. For example, picking a label sets SeciliAktarilanKayit to null,
                // whose setter then skips its own clearing branch, so there is no loop.
                if (value != null) SeciliAktarilanKayit = null;
                (AktarCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (GeriAlCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Mirrors SeciliAktarilacakEtiket. GeriAlCommand's can-execute reads this value, so the
        /// RaiseCanExecuteChanged calls below are what enable or disable undo.
        /// </summary>
        public HammaddeDokumKayitDto SeciliAktarilanKayit
        {
            get => _seciliAktarilanKayit;
            set
            {
                _seciliAktarilanKayit = value;
                OnPropertyChanged(nameof(SeciliAktarilanKayit));
                if (value != null) SeciliAktarilacakEtiket = null;
                (AktarCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (GeriAlCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Built from the current session each time a binding reads it. It falls back to 0 for the
        /// company, "01" for the period and an empty string for the user name.
        /// </summary>
        public string SessionInfo =>
            $"Firma: {IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 0} | " +
            $"Dönem: {IXVONOR.Services.Auth.CurrentUserSession.SeciliDonemNo ?? "01"} | " +
            $"Kullanıcı: {IXVONOR.Services.Auth.CurrentUserSession.User?.KullaniciAdi ?? ""}";

        // Döküm makineleri (IXVONOR_MAKINELER) — aktarım için zorunlu
        private ObservableCollection<RefItem> _makineler = new ObservableCollection<RefItem>();
        /// <summary>
        /// Filled by LoadMakineler. RefItem.Ad holds the display text that was built there.
        /// </summary>
        public ObservableCollection<RefItem> Makineler
        {
            get => _makineler;
            set { _makineler = value; OnPropertyChanged(nameof(Makineler)); }
        }

        private RefItem _seciliMakine;
        /// <summary>
        /// MakineBilgisi and MakineSecilmedi are computed from this value, so they are notified
        /// here. Their bindings would not refresh on their own.
        /// </summary>
        public RefItem SeciliMakine
        {
            get => _seciliMakine;
            set
            {
                _seciliMakine = value;
                OnPropertyChanged(nameof(SeciliMakine));
                OnPropertyChanged(nameof(MakineBilgisi));
                OnPropertyChanged(nameof(MakineSecilmedi));
                (AktarCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (TopluAktarCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Constant true, so the machine picker is never disabled.
        /// </summary>
        public bool MakineSecilebilir => true; // ZORUNLU: makine her zaman seçilebilir; aktarım için zorunlu
        /// <summary>
        /// True while no machine is chosen. This can happen when no previous machine exists for the
        /// user or when the last used machine is no longer active.
        /// </summary>
        public bool MakineSecilmedi => SeciliMakine == null;
        public string MakineBilgisi => SeciliMakine != null
            ? "Seçili makine sonraki aktarımlarda korunur; istediğiniz an değiştirebilirsiniz."
            : "ZORUNLU: Döküm yapılacak makineyi seçmeden aktarım yapılamaz.";

        // Toplamlar
        public double AktarilacakToplamNet { get; private set; }
        /// <summary>
        /// All ten totals are set only in ToplamlariHesapla, which raises their change
        /// notifications together. The pending totals count only the rows that pass the current
        /// search.
        /// </summary>
        public double AktarilacakToplamBrut { get; private set; }
        public double AktarilacakToplamKutu { get; private set; }
        public double AktarilacakToplamPalet { get; private set; }
        public double AktarilacakToplamMiktar { get; private set; }

        /// <summary>
        /// The finished-record totals cover every non-deleted dump row of the season. The search
        /// box does not filter them.
        /// </summary>
        public double AktarilanToplamNet { get; private set; }
        public double AktarilanToplamBrut { get; private set; }
        public double AktarilanToplamKutu { get; private set; }
        public double AktarilanToplamPalet { get; private set; }
        public double AktarilanToplamMiktar { get; private set; }

        #endregion

        #region Commands

        public ICommand SezonSecCommand { get; }
        /// <summary>
        /// The can-execute is always true. Aktar checks the label, depot and machine itself and
        /// explains what is missing, instead of leaving the button disabled with no hint.
        /// </summary>
        public ICommand AktarCommand { get; }
        public ICommand TopluAktarCommand { get; }
        public ICommand GeriAlCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand AramaTemizleCommand { get; }

        #endregion

        public HammaddeDokumViewModel()
        {
            _context = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString);

            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            Depolar = new ObservableCollection<DepoDto>();
            Aktarilacaklar = new ObservableCollection<HammaddeDokumEtiketDto>();
            Aktarilanlar = new ObservableCollection<HammaddeDokumKayitDto>();

            // Commands
            SezonSecCommand = new RelayCommand<object>(param => SezonSec(param), null);
            AktarCommand = new RelayCommand(() => Aktar(), () => true);
            TopluAktarCommand = new RelayCommand(TopluAktar, () => true);
            // Undo is enabled only for a selected record that is not marked deleted. It is
            // re-evaluated whenever either selection setter runs.
            GeriAlCommand = new RelayCommand(GeriAl, () => SeciliAktarilanKayit != null && !SeciliAktarilanKayit.Silindimi);
            KapatCommand = new RelayCommand(Kapat, null);
            // Goes through the EtiketArama setter, so clearing the box also refills the list and
            // updates AramaOzeti.
            AramaTemizleCommand = new RelayCommand(() => EtiketArama = "", null);

            // The order matters. LoadSezonlar selects the first season, which immediately loads
            // both lists. LoadMakineler must run before SonKullanilanMakineyiSec, which returns
            // early when Makineler is empty.
            LoadSezonlar();
            LoadDepolar();
            LoadMakineler();
            SonKullanilanMakineyiSec();
        }

        #region Makine (zorunlu)

        /// <summary>
        /// Reads active machines, where a NULL AKTIF also counts as active, ordered by code. The
        /// display text is "code - name", or only the code when the name is blank. For example,
        /// code "M1" with name "Line A" shows as "M1 - Line A", and "M1" with an empty name shows
        /// as "M1".
        /// </summary>
        private void LoadMakineler()
        {
            try
            {
                // The list is cleared first and filled row by row. If a read fails midway, the
                // rows added before the failure stay in the list.
                Makineler.Clear();
                using (var conn = new SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(@"SELECT LOGICALREF, KODU, ADI FROM IXVONOR_MAKINELER WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", conn))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var kod = r["KODU"]?.ToString();
                            var ad = r["ADI"]?.ToString();
                            Makineler.Add(new RefItem
                            {
                                LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                                Ad = string.IsNullOrWhiteSpace(ad) ? kod : kod + " - " + ad
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only shown in the status bar. The machine list stays empty or
                // partial, and every transfer is then refused until a machine is chosen.
                StatusMessage = "Makine listesi yüklenemedi: " + ex.Message;
            }
        }

        /// <summary>Zorunlu alan: döküm yapılacak makine seçilmemişse kullanıcıyı uyarır.</summary>
        private bool MakineSecilmediUyar()
        {
            // Returns true when the machine is missing, so callers can write "if
            // (MakineSecilmediUyar()) return;". The warning dialog is shown as a side effect.
            if (SeciliMakine == null)
            {
                BilgiMesajWindow.Goster("Makine Seçilmedi",
                    "Dökümün hangi makineye yapılacağını seçmelisiniz.\n\n" +
                    "Sağ üstteki 'Döküm Makinesi' listesinden makineyi seçin; seçim sonraki aktarımlarda korunur.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return true;
            }
            return false;
        }

        /// <summary>Kullanıcının daha önce bu sayfada seçtiği makineyi, son aktarımından tahmin eder.</summary>
        private void SonKullanilanMakineyiSec()
        {
            try
            {
                // A missing session user gives 0, and the preselection is skipped. The query below
                // needs a real user reference.
                int userId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                if (userId <= 0 || Makineler.Count == 0) return;

                int? sonMakineId = null;
                using (var conn = new SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Picks the HammaddeDokum movement with the highest LOGICALREF that this user
                    // recorded with a machine and that is not deleted. That is taken as the user's
                    // most recent dump machine.
                    using (var cmd = new SqlCommand(@"SELECT TOP 1 MAKINEID FROM IXVONOR_HAREKETLER
                                WHERE EVRAKTIPI = @EvrakTipi AND KAYITEDENKULLANICI = @UserId
                                  AND MAKINEID IS NOT NULL AND ISNULL(SILINIDIMI, 0) = 0
                                ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@EvrakTipi", (int)NorveliaVeLogoEvrakTipi.HammaddeDokum);
                        cmd.Parameters.AddWithValue("@UserId", userId);
                        var sonuc = cmd.ExecuteScalar();
                        // A NULL or missing result leaves sonMakineId null, so no machine is
                        // preselected.
                        if (sonuc != null && sonuc != DBNull.Value) sonMakineId = Convert.ToInt32(sonuc);
                    }
                }
                if (sonMakineId.HasValue)
                {
                    // If that machine is no longer in the active list, FirstOrDefault returns null
                    // and the user has to choose one by hand. Going through the setter also
                    // refreshes MakineBilgisi and the transfer commands.
                    SeciliMakine = Makineler.FirstOrDefault(m => m.LogicalRef == sonMakineId.Value);
                }
            }
            catch { /* makine ön-seçimi opsiyonel; hata olursa atla */ }
        }

        #endregion

        #region Load Methods

        /// <summary>
        /// All real loading already happened synchronously in the constructor. This override only
        /// resets the status text.
        /// </summary>
        public override Task LoadAsync()
        {
            StatusMessage = "Hazır";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads seasons that are both active and visible, ordered by code, then selects the first
        /// one. Any failure is swallowed, which leaves an empty picker and empty lists with no
        /// message.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;

                // Görünür sezonları yükle
                List<SezonDisplayItem> sezonList = new List<SezonDisplayItem>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sezonList.Add(new SezonDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DisplayText = reader["KODU"]?.ToString()
                            });
                        }
                    }
                }

                // The bound collection is touched only after the reader has finished. A failed
                // query therefore leaves the previous seasons in place.
                Sezonlar.Clear();
                foreach (var etiket in sezonList)
                    Sezonlar.Add(etiket);

                if (Sezonlar.Count > 0)
                {
                    // This assignment triggers both list loads through the setter. IsSelected is
                    // set as well, so the first season is highlighted the same way SezonSec
                    // highlights a clicked season.
                    SeciliSezon = Sezonlar[0];
                    Sezonlar[0].IsSelected = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void LoadDepolar()
        {
            try
            {
                // The company number selects which depot view is queried. When the session has no
                // company, this fixed fallback number is used.
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;

                // Veritabanından gelen depo ek kriteri KriterGuvenlik ile temizlenir;
                // kriter okunamazsa ek kriter uygulanmaz.
                string ekKriter = "";
                // Reading the criterion is optional. If it fails, ekKriter stays empty and all
                // depots of the view are listed.
                try
                {
                    // Evrak tipi 13 için kriterleri al
                    var kriter = _context.EvrakTipiKriterler
                        .Where(x => x.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.HammaddeDokum && x.Aktif)
                        .OrderByDescending(x => x.LogicalRef)
                        .FirstOrDefault();

                    // The newest active HammaddeDokum criterion, the one with the highest
                    // LogicalRef, wins. Its text is passed through KriterGuvenlik.Temizle before
                    // it is placed in any SQL.
                    if (kriter != null && !string.IsNullOrWhiteSpace(kriter.DepoEkKriter))
                        ekKriter = Services.KriterGuvenlik.Temizle(kriter.DepoEkKriter, "DepoEkKriter");
                }
                catch (Exception)
                {
                }

                // Raw SQL ile Logo depolarını direkt çek
                List<DepoDto> depoList = new List<DepoDto>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The view name is built from the company number. KriterGuvenlik.WhereEkle
                    // then combines the cleaned criterion with this query to produce the SQL that
                    // runs.
                    var sql = $"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{firmaNo} ORDER BY DEPONO";
                    sql = Services.KriterGuvenlik.WhereEkle(sql, ekKriter);

                    using (var cmd = new SqlCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            depoList.Add(new DepoDto
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DepoNo = Convert.ToInt16(reader["DEPONO"]),
                                DepoAdi = reader["DEPOADI"].ToString()
                            });
                        }
                    }
                }

                // As with seasons, the bound collection is replaced only after every row has been
                // read.
                Depolar.Clear();
                foreach (var depo in depoList)
                {
                    Depolar.Add(depo);
                }

                // The applied criterion is echoed in the status text, so the user can see why some
                // depots are missing.
                StatusMessage = $"{depoList.Count} depo yüklendi." + (!string.IsNullOrWhiteSpace(ekKriter) ? $" (Kriter: {ekKriter})" : "");

                // Tek depo varsa otomatik seç
                if (depoList.Count == 1)
                {
                    // A target is chosen automatically only when exactly one depot exists. With
                    // more than one, the user must pick, and transfers are refused until they do.
                    SeciliHedefDepo = depoList[0];
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Depo yükleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads incoming raw-material rows of the selected season that are not deleted and have an
        /// empty ADRESKODU, newest label number first. Those are the labels not yet moved.
        /// </summary>
        private void LoadAktarilacaklar()
        {
            try
            {
                if (SeciliSezon == null) return;

                var sezon = SeciliSezon.DisplayText;
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;

                var liste = new List<HammaddeDokumEtiketDto>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The same company fallback as in LoadDepolar. It picks the stock, depot and
                    // CLCARD objects that are joined.
                    var firmaNoLocal = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                    using (var cmd = new SqlCommand($@"
                        SELECT 
                            h.LOGICALREF,
                            h.ETIKETNUMARASI,
                            s.STOKKODU,
                            s.STOKADI,
                            h.MIKTAR,
                            h.NETAGIRLIK,
                            h.BRUTAGIRLIK,
                            h.BIRIMKODU,
                            h.SEZON,
                            h.TARIH,
                            h.ACIKLAMA,
                            h.BELGENO,
                            h.DEPOID,
                            h.DEPONO,
                            d.DEPOADI,
                            h.SELEID,
                            h.SELESAYISI,
                            h.PALETID,
                            h.TRANSPALETID,
                            h.BOLGEID,
                            bl.ADI AS BOLGEADI,
                            h.KALITEID,
                            h.MAKINEID,
                            h.VARDIYAID,
                            h.CESITID,
                            h.URETICIID,
                            COALESCE(ur.DEFINITION_, uo.ADI) AS URETICIADI,
                            h.PLAKAID,
                            h.LOJISTIKFIRMAID,
                            h.PARTIID,
                            h.GGNLOTNOID,
                            h.ORJNET,
                            h.ORJBRUT
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNoLocal} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNoLocal} d ON h.DEPOID = d.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER bl ON h.BOLGEID = bl.LOGICALREF
                        LEFT JOIN LG_{firmaNoLocal}_CLCARD ur ON h.URETICIID > 0 AND ur.LOGICALREF = h.URETICIID
                        LEFT JOIN IXVONOR_URETICILER uo ON h.URETICIID < 0 AND uo.LOGICALREF = -h.URETICIID
                        WHERE h.EVRAKTIPI = @EvrakTipi
                        AND (h.ADRESKODU IS NULL OR h.ADRESKODU = '')
                        AND h.SEZON = @Sezon
                        AND h.SILINIDIMI = 0
                        ORDER BY h.ETIKETNUMARASI DESC", conn))
                    {
                        // The source rows are of type HammaddeGiris, not HammaddeDokum. A
                        // transferred source row drops out of this list because Aktar fills its
                        // ADRESKODU, not because its type changes.
                        cmd.Parameters.AddWithValue("@EvrakTipi", (int)NorveliaVeLogoEvrakTipi.HammaddeGiris);
                        cmd.Parameters.AddWithValue("@Sezon", sezon);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The query takes the producer name from CLCARD when URETICIID is
                                // positive, and from IXVONOR_URETICILER by the negated id when it
                                // is negative. For example, -7 looks up row 7. In this mapping,
                                // nullable reference ids map DBNull to null, while SeleSayisi,
                                // OrjNet and OrjBrut map it to 0. A NULL in MIKTAR, the weights,
                                // TARIH, DEPOID or DEPONO throws, and the catch below then keeps
                                // the earlier list.
                                liste.Add(new HammaddeDokumEtiketDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    EtiketNumarasi = Convert.ToInt64(reader["ETIKETNUMARASI"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString(),
                                    Miktar = Convert.ToDouble(reader["MIKTAR"]),
                                    NetAgirlik = Convert.ToDouble(reader["NETAGIRLIK"]),
                                    BrutAgirlik = Convert.ToDouble(reader["BRUTAGIRLIK"]),
                                    BirimKodu = reader["BIRIMKODU"]?.ToString(),
                                    Sezon = reader["SEZON"]?.ToString(),
                                    Tarih = Convert.ToDateTime(reader["TARIH"]),
                                    Aciklama = reader["ACIKLAMA"]?.ToString(),
                                    BelgeNo = reader["BELGENO"]?.ToString(),
                                    DepoId = Convert.ToInt32(reader["DEPOID"]),
                                    DepoNo = Convert.ToInt32(reader["DEPONO"]),
                                    DepoAdi = reader["DEPOADI"]?.ToString(),
                                    SeleId = reader["SELEID"] != DBNull.Value ? Convert.ToInt32(reader["SELEID"]) : null,
                                    SeleSayisi = reader["SELESAYISI"] != DBNull.Value ? Convert.ToInt32(reader["SELESAYISI"]) : 0,
                                    PaletId = reader["PALETID"] != DBNull.Value ? Convert.ToInt32(reader["PALETID"]) : null,
                                    TransPaletId = reader["TRANSPALETID"] != DBNull.Value ? Convert.ToInt32(reader["TRANSPALETID"]) : null,
                                    BolgeId = reader["BOLGEID"] != DBNull.Value ? Convert.ToInt32(reader["BOLGEID"]) : null,
                                    BolgeAdi = reader["BOLGEADI"]?.ToString(),
                                    UreticiAdi = reader["URETICIADI"]?.ToString(),
                                    // Orjinal bilgiler de alınır; aktarımda yeni hareket kaydına geçirilir.
                                    KaliteId = reader["KALITEID"] != DBNull.Value ? Convert.ToInt32(reader["KALITEID"]) : null,
                                    MakineId = reader["MAKINEID"] != DBNull.Value ? Convert.ToInt32(reader["MAKINEID"]) : null,
                                    VardiyaId = reader["VARDIYAID"] != DBNull.Value ? Convert.ToInt32(reader["VARDIYAID"]) : null,
                                    CesitId = reader["CESITID"] != DBNull.Value ? Convert.ToInt32(reader["CESITID"]) : null,
                                    UreticiId = reader["URETICIID"] != DBNull.Value ? Convert.ToInt32(reader["URETICIID"]) : null,
                                    PlakaId = reader["PLAKAID"] != DBNull.Value ? Convert.ToInt32(reader["PLAKAID"]) : null,
                                    LojistikFirmaId = reader["LOJISTIKFIRMAID"] != DBNull.Value ? Convert.ToInt32(reader["LOJISTIKFIRMAID"]) : null,
                                    PartiId = reader["PARTIID"] != DBNull.Value ? Convert.ToInt32(reader["PARTIID"]) : null,
                                    GgnLotNoId = reader["GGNLOTNOID"] != DBNull.Value ? Convert.ToInt32(reader["GGNLOTNOID"]) : null,
                                    OrjNet = reader["ORJNET"] != DBNull.Value ? Convert.ToDouble(reader["ORJNET"]) : 0,
                                    OrjBrut = reader["ORJBRUT"] != DBNull.Value ? Convert.ToDouble(reader["ORJBRUT"]) : 0
                                });
                            }
                        }
                    }
                }

                // The master list is replaced and then filtered again, so the current search text
                // still applies after every reload, including the reloads made during a transfer.
                _tumAktarilacaklar.Clear();
                _tumAktarilacaklar.AddRange(liste);
                AktarilacaklariFiltrele();
            }
            catch (Exception ex)
            {
                // On failure, both the master list and the visible list keep their previous
                // contents.
                StatusMessage = "Aktarılacaklar yüklenirken hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Etiket No / Stok Kodu / Stok Adı / Bölge / Üretici / Belge No alanlarına göre
        /// client-side filtreler. Arama tüm sezon yüklendikten sonra yapılır.
        /// </summary>
        private void AktarilacaklariFiltrele()
        {
            // A blank or whitespace-only search shows every label. Otherwise the trimmed text is
            // uppercased with invariant rules and matched as a substring.
            var aranan = (EtiketArama ?? "").Trim();
            IEnumerable<HammaddeDokumEtiketDto> q = _tumAktarilacaklar;
            if (aranan.Length > 0)
            {
                // Text fields are uppercased the same way, so the match ignores case. The label
                // number is matched as its decimal text. For example, "12" matches label 41230 and
                // stock code "ab12".
                var k = aranan.ToUpperInvariant();
                q = _tumAktarilacaklar.Where(x =>
                    x.EtiketNumarasi.ToString().Contains(k)
                    || (x.StokKodu ?? "").ToUpperInvariant().Contains(k)
                    || (x.StokAdi ?? "").ToUpperInvariant().Contains(k)
                    || (x.BolgeAdi ?? "").ToUpperInvariant().Contains(k)
                    || (x.UreticiAdi ?? "").ToUpperInvariant().Contains(k)
                    || (x.BelgeNo ?? "").ToUpperInvariant().Contains(k));
            }

            // Refills the same collection instance that the grid is bound to.
            Aktarilacaklar.Clear();
            foreach (var etiket in q)
                Aktarilacaklar.Add(etiket);

            // Totals are recomputed from the filtered rows, so a search also narrows the pending
            // totals. AramaOzeti then reports visible against all, for example "3 / 40 etiket".
            ToplamlariHesapla();
            OnPropertyChanged(nameof(AramaOzeti));
        }

        /// <summary>
        /// Box totals add up SeleSayisi. Pallet totals count the rows that have a PaletId, not the
        /// distinct pallets. For example, rows with pallet 5, pallet 5 and no pallet give a pallet
        /// total of 2.
        /// </summary>
        private void ToplamlariHesapla()
        {
            // Aktarılacaklar toplamları
            var akl = Aktarilacaklar ?? new ObservableCollection<HammaddeDokumEtiketDto>();
            AktarilacakToplamNet = akl.Sum(x => x.NetAgirlik);
            AktarilacakToplamBrut = akl.Sum(x => x.BrutAgirlik);
            AktarilacakToplamMiktar = akl.Sum(x => x.Miktar);
            AktarilacakToplamKutu = akl.Sum(x => x.SeleSayisi);
            AktarilacakToplamPalet = akl.Count(x => x.PaletId.HasValue);

            // Aktarılanlar toplamları
            var aktd = Aktarilanlar ?? new ObservableCollection<HammaddeDokumKayitDto>();
            AktarilanToplamNet = aktd.Sum(x => x.NetAgirlik);
            AktarilanToplamBrut = aktd.Sum(x => x.BrutAgirlik);
            AktarilanToplamMiktar = aktd.Sum(x => x.Miktar);
            AktarilanToplamKutu = aktd.Sum(x => x.SeleSayisi);
            AktarilanToplamPalet = aktd.Count(x => x.PaletId.HasValue);

            OnPropertyChanged(nameof(AktarilacakToplamNet));
            OnPropertyChanged(nameof(AktarilacakToplamBrut));
            OnPropertyChanged(nameof(AktarilacakToplamKutu));
            OnPropertyChanged(nameof(AktarilacakToplamPalet));
            OnPropertyChanged(nameof(AktarilacakToplamMiktar));
            OnPropertyChanged(nameof(AktarilanToplamNet));
            OnPropertyChanged(nameof(AktarilanToplamBrut));
            OnPropertyChanged(nameof(AktarilanToplamKutu));
            OnPropertyChanged(nameof(AktarilanToplamPalet));
            OnPropertyChanged(nameof(AktarilanToplamMiktar));
        }


        /// <summary>
        /// Loads the season's non-deleted HammaddeDokum rows, newest first by KAYITZAMANI.
        /// AKTARIMID is read as the LogicalRef of the source row that each dump row was made from.
        /// </summary>
        private void LoadAktarilanlar()
        {
            try
            {
                if (SeciliSezon == null) return;

                var sezon = SeciliSezon.DisplayText;
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;

                var liste = new List<HammaddeDokumKayitDto>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The same company fallback and the same joins as the pending-label query, so
                    // the producer and depot names resolve the same way.
                    var firmaNoLocal = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                    using (var cmd = new SqlCommand($@"
                        SELECT 
                            h.LOGICALREF,
                            h.AKTARIMID,
                            h.ETIKETNUMARASI,
                            s.STOKKODU,
                            s.STOKADI,
                            h.MIKTAR,
                            h.NETAGIRLIK,
                            h.BRUTAGIRLIK,
                            h.BIRIMKODU,
                            h.SEZON,
                            h.TARIH,
                            h.DEPOID,
                            h.DEPONO,
                            d.DEPOADI,
                            bl.ADI AS BOLGEADI,
                            COALESCE(ur.DEFINITION_, uo.ADI) AS URETICIADI,
                            h.KAYITZAMANI,
                            h.SILINIDIMI,
                            h.SELESAYISI,
                            h.PALETID
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNoLocal} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNoLocal} d ON h.DEPOID = d.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER bl ON h.BOLGEID = bl.LOGICALREF
                        LEFT JOIN LG_{firmaNoLocal}_CLCARD ur ON h.URETICIID > 0 AND ur.LOGICALREF = h.URETICIID
                        LEFT JOIN IXVONOR_URETICILER uo ON h.URETICIID < 0 AND uo.LOGICALREF = -h.URETICIID
                        WHERE h.EVRAKTIPI = @EvrakTipi
                        AND h.SEZON = @Sezon
                        AND ISNULL(h.SILINIDIMI,0) = 0
                        ORDER BY h.KAYITZAMANI DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@EvrakTipi", (int)NorveliaVeLogoEvrakTipi.HammaddeDokum);
                        cmd.Parameters.AddWithValue("@Sezon", sezon);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL AKTARIMID becomes 0. Since deleted rows are filtered out
                                // in SQL, Silindimi comes out false for every record loaded here.
                                liste.Add(new HammaddeDokumKayitDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    KaynakHareketId = reader["AKTARIMID"] != DBNull.Value ? Convert.ToInt32(reader["AKTARIMID"]) : 0,
                                    EtiketNumarasi = Convert.ToInt64(reader["ETIKETNUMARASI"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString(),
                                    Miktar = Convert.ToDouble(reader["MIKTAR"]),
                                    NetAgirlik = Convert.ToDouble(reader["NETAGIRLIK"]),
                                    BrutAgirlik = Convert.ToDouble(reader["BRUTAGIRLIK"]),
                                    BirimKodu = reader["BIRIMKODU"]?.ToString(),
                                    Sezon = reader["SEZON"]?.ToString(),
                                    Tarih = Convert.ToDateTime(reader["TARIH"]),
                                    HedefDepoId = Convert.ToInt32(reader["DEPOID"]),
                                    HedefDepoNo = Convert.ToInt32(reader["DEPONO"]),
                                    HedefDepoAdi = reader["DEPOADI"]?.ToString(),
                                    BolgeAdi = reader["BOLGEADI"]?.ToString(),
                                    UreticiAdi = reader["URETICIADI"]?.ToString(),
                                    AktarimZamani = Convert.ToDateTime(reader["KAYITZAMANI"]),
                                    Silindimi = reader["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(reader["SILINIDIMI"]),
                                    SeleSayisi = reader["SELESAYISI"] != DBNull.Value ? Convert.ToInt32(reader["SELESAYISI"]) : 0,
                                    PaletId = reader["PALETID"] != DBNull.Value ? Convert.ToInt32(reader["PALETID"]) : null
                                });
                            }
                        }
                    }
                }

                // Filled only after reading, so a failed query keeps the old records.
                Aktarilanlar.Clear();
                foreach (var etiket in liste)
                {
                    Aktarilanlar.Add(etiket);
                }

                // Recomputes both sets of totals, and this is the last step of a season change.
                ToplamlariHesapla();
            }
            catch (Exception ex)
            {
                StatusMessage = "Aktarılanlar yüklenirken hata: " + ex.Message;
            }
        }

        #endregion

        #region Commands Implementation

        /// <summary>
        /// Ignores any parameter that is not a season item. It clears every highlight before
        /// marking the clicked season, so only one season is ever highlighted.
        /// </summary>
        private void SezonSec(object param)
        {
            if (param is SezonDisplayItem sezon)
            {
                foreach (var s in Sezonlar)
                    s.IsSelected = false;

                sezon.IsSelected = true;
                // Setting the season reloads both lists through its setter.
                SeciliSezon = sezon;
                StatusMessage = "Sezon seçildi: " + sezon.DisplayText;
            }
        }

        /// <summary>
        /// Çoklu etiket sevki: "Seç" kutusu işaretli tüm etiketleri sırayla aktarır.
        /// Her biri ayrı kayıt olarak işlenir.
        /// </summary>
        private void TopluAktar()
        {
            // The depot and machine checks run once here, before the loop, so a missing setting
            // gives a single dialog rather than one per label.
            if (SeciliHedefDepo == null)
            {
                StatusMessage = "Lütfen hedef depo seçin.";
                BilgiMesajWindow.Goster("Hedef Depo Seçilmedi", "Lütfen önce hedef depoyu seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // ZORUNLU: Döküm yapılacak makine aktarımdan önce seçilmiş olmalı
            if (MakineSecilmediUyar()) return;

            // Ticked labels are taken from the full list, not the filtered view. A label ticked
            // earlier and now hidden by the search is therefore transferred too.
            var secililer = _tumAktarilacaklar.Where(x => x.IsSelected).ToList();
            if (secililer.Count == 0)
            {
                StatusMessage = "Toplu aktarım için en az bir satır işaretleyin.";
                BilgiMesajWindow.Goster("Satır İşaretlenmedi",
                    "Toplu aktarım için listedeki 'Seç' kutusundan en az bir etiket işaretleyin.\n\n" +
                    "Tek etiket aktarmak için satıra tıklayıp AKTAR'a basabilirsiniz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            int basarili = 0;
            var hatalar = new List<string>();
            // Each label in turn becomes the selection, and the quiet overload of Aktar runs for
            // it. Every success reloads the lists, but secililer is a separate copy, so the loop
            // is not disturbed. Aktar re-reads each source row by LogicalRef, so the old objects
            // are enough.
            foreach (var etiket in secililer)
            {
                SeciliAktarilacakEtiket = etiket;
                if (Aktar(toplu: true, out var hata)) basarili++;
                else hatalar.Add($"{etiket.EtiketNumarasi}: {hata}");
            }
            // Clears the selection left by the last label and refreshes the command states.
            SeciliAktarilacakEtiket = null;

            StatusMessage = hatalar.Count == 0
                ? $"{basarili} etiket toplu aktarıldı."
                : $"{basarili} etiket aktarıldı, {hatalar.Count} etiket aktarılamadı.";
            // At most ten failures are listed, with "..." added when there are more. For example,
            // 13 failures show 10 lines followed by "...".
            if (hatalar.Count > 0)
                BilgiMesajWindow.Goster("Toplu Aktarım",
                    $"{basarili} etiket aktarıldı, {hatalar.Count} etiket aktarılamadı:\n\n" + string.Join("\n", hatalar.Take(10)) + (hatalar.Count > 10 ? "\n..." : ""),
                    BilgiMesajWindow.BilgiTipi.Uyari);
        }

        /// <summary>
        /// The single-label path. It shows dialogs itself and discards the error text.
        /// </summary>
        private void Aktar() => Aktar(toplu: false, out _);

        /// <summary>
        /// Checks the label, then the depot, then the machine, and returns false with a short
        /// reason for the first one missing. With toplu true, every dialog is suppressed and only
        /// hata and StatusMessage report the problem.
        /// </summary>
        private bool Aktar(bool toplu, out string hata)
        {
            hata = null;
            if (SeciliAktarilacakEtiket == null)
            {
                StatusMessage = "Lütfen aktarılacak bir etiket seçin.";
                if (!toplu) BilgiMesajWindow.Goster("Etiket Seçilmedi", "Lütfen üst listeden aktarılacak etiketin satırına tıklayın, sonra AKTAR'a basın.\n\nBirden fazla etiket için 'Seç' kutularını işaretleyip TOPLU AKTAR kullanın.", BilgiMesajWindow.BilgiTipi.Uyari);
                hata = "etiket seçilmedi";
                return false;
            }

            if (SeciliHedefDepo == null)
            {
                StatusMessage = "Lütfen hedef depo seçin.";
                if (!toplu) BilgiMesajWindow.Goster("Hedef Depo Seçilmedi", "Lütfen önce hedef depoyu seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                hata = "hedef depo seçilmedi";
                return false;
            }

            // ZORUNLU: Döküm yapılacak makine aktarımdan önce seçilmiş olmalı
            if (SeciliMakine == null)
            {
                if (!toplu) MakineSecilmediUyar();
                hata = "makine seçilmedi";
                return false;
            }

            // A fresh context per transfer keeps each label's changes separate, so a failed save
            // does not carry into the next label of a batch.
            try
            {
                using (var ctx = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    // Re-reads the source row instead of trusting the loaded data. This catches
                    // rows deleted or already moved by someone else since the list was loaded.
                    var orijinalKayit = ctx.Set<IxvonorHareketler>()
                        .FirstOrDefault(h => h.LogicalRef == SeciliAktarilacakEtiket.LogicalRef);

                    if (orijinalKayit == null)
                    {
                        StatusMessage = "Orijinal etiket bulunamadı.";
                        hata = "orijinal etiket bulunamadı";
                        if (!toplu) BilgiMesajWindow.Goster("Aktarım", "Orijinal etiket bulunamadı.", BilgiMesajWindow.BilgiTipi.Uyari);
                        return false;
                    }

                    // Idempotency: eğer orijinal zaten aktarılmışsa (ADRESKODU dolu) atla
                    if (!string.IsNullOrEmpty(orijinalKayit.AdresKodu))
                    {
                        StatusMessage = "Bu etiket daha önce aktarılmış.";
                        hata = "daha önce aktarılmış";
                        if (!toplu) BilgiMesajWindow.Goster("Aktarım", "Bu etiket daha önce aktarılmış. Liste yenileniyor.", BilgiMesajWindow.BilgiTipi.Bilgi);
                        // The list is stale if the row was already moved, so it is reloaded before
                        // returning. In a batch, this counts as one failure.
                        LoadAktarilacaklar();
                        return false;
                    }

                    // The same timestamp is written to the new row's record and business dates and
                    // to the source row's update time.
                    var now = DateTime.Now;
                    // A missing session user is recorded as 0.
                    var userId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

                    // Hareket kaydı: etiket numarası aynı kalır, depo bilgileri güncellenir
                    var yeniKayit = new IxvonorHareketler
                    {
                        // ETIKETNUMARASI = orijinal etiketin numarası.
                        EtiketNumarasi = SeciliAktarilacakEtiket.EtiketNumarasi,
                        KayitZamani = now,
                        KayitEdenKullanici = userId,
                        Tarih = now,
                        StokId = orijinalKayit.StokId,
                        PartiId = SeciliAktarilacakEtiket.PartiId,
                        Miktar = SeciliAktarilacakEtiket.Miktar,
                        BirimId = orijinalKayit.BirimId,
                        BirimKodu = SeciliAktarilacakEtiket.BirimKodu,
                        NetAgirlik = SeciliAktarilacakEtiket.NetAgirlik,
                        BrutAgirlik = SeciliAktarilacakEtiket.BrutAgirlik,
                        // Orijinal ağırlıklar olduğu gibi geçirilir
                        OrjNet = SeciliAktarilacakEtiket.OrjNet,
                        OrjBrut = SeciliAktarilacakEtiket.OrjBrut,
                        DepoId = SeciliHedefDepo.LogicalRef,
                        DepoNo = SeciliHedefDepo.DepoNo,
                        AdresId = null,
                        AdresKodu = null,
                        GirisCikisTipi = "G",
                        EvrakTipi = NorveliaVeLogoEvrakTipi.HammaddeDokum,
                        EvrakTipiAdi = "HammaddeDokum",
                        Sezon = SeciliAktarilacakEtiket.Sezon,
                        SezonId = Sezonlar.FirstOrDefault(s => s.DisplayText == SeciliAktarilacakEtiket.Sezon)?.LogicalRef,
                        SeleId = SeciliAktarilacakEtiket.SeleId,
                        SeleSayisi = orijinalKayit.SeleSayisi,
                        PaletId = SeciliAktarilacakEtiket.PaletId,
                        TransPaletId = SeciliAktarilacakEtiket.TransPaletId,
                        BolgeId = SeciliAktarilacakEtiket.BolgeId,
                        KaliteId = SeciliAktarilacakEtiket.KaliteId,
                        // Makine: listeden seçilen değer, yoksa orijinalinden gelir
                        MakineId = SeciliMakine?.LogicalRef ?? SeciliAktarilacakEtiket.MakineId,
                        VardiyaId = SeciliAktarilacakEtiket.VardiyaId,
                        CesitId = SeciliAktarilacakEtiket.CesitId,
                        UreticiId = SeciliAktarilacakEtiket.UreticiId,
                        PlakaId = SeciliAktarilacakEtiket.PlakaId,
                        LojistikFirmaId = SeciliAktarilacakEtiket.LojistikFirmaId,
                        GgnLotNoId = SeciliAktarilacakEtiket.GgnLotNoId,
                        Aciklama = SeciliAktarilacakEtiket.Aciklama,
                        BelgeNo = SeciliAktarilacakEtiket.BelgeNo,
                        AktarimId = SeciliAktarilacakEtiket.LogicalRef,
                        ManuelKayit = false,
                        Satisildi = false,
                        Silindimi = false,
                        Aktarildi = false,
                        Firmano = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 0,
                        Donemno = IXVONOR.Services.Auth.CurrentUserSession.SeciliDonemNo ?? "01",
                        EntegrasyonId = 1,
                        KioskId = 0
                    };

                    // The new row keeps the label number. It takes its stock, unit and box count
                    // from the fresh source row and most other fields from the loaded label. It
                    // gets the chosen depot and machine, leaves its address fields empty, and sets
                    // AktarimId to the source LogicalRef, which undo follows back.
                    ctx.Set<IxvonorHareketler>().Add(yeniKayit);

                    // Orjinal kaydı aktarıldı olarak işaretle
                    orijinalKayit.AdresKodu = "100";
                    // Filling the source's AdresKodu is what removes it from the pending query and
                    // trips the already-moved check on a second attempt.
                    orijinalKayit.GuncellemeZamani = now;
                    orijinalKayit.GuncelleyenKullanici = userId;

                    // One SaveChanges stores both the insert and the source update. Entity
                    // Framework wraps it in a transaction, so either both are kept or neither is.
                    ctx.SaveChanges();
                    StatusMessage = $"Etiket '{SeciliAktarilacakEtiket.EtiketNumarasi}' başarıyla {SeciliHedefDepo.DisplayText} deposuna ({SeciliMakine?.Ad} makinesine) aktarıldı.";

                    // Reloads both lists so the label moves from the top grid to the bottom one.
                    // Clearing the selection then refreshes the command states.
                    LoadAktarilacaklar();
                    LoadAktarilanlar();
                    SeciliAktarilacakEtiket = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Reports the innermost message up to two levels deep. For a save error that wraps
                // a database error, that is the database's own text.
                var hataMsg = ex.InnerException?.InnerException?.Message ?? ex.InnerException?.Message ?? ex.Message;
                StatusMessage = "Aktarım hatası: " + hataMsg;
                hata = hataMsg;
                if (!toplu) BilgiMesajWindow.Goster("Aktarım Hatası", "Etiket aktarılamadı:\n\n" + hataMsg, BilgiMesajWindow.BilgiTipi.Uyari);
                return false;
            }
        }

        /// <summary>
        /// Undo soft-deletes a dump row and frees its source label again. Rows already marked
        /// Aktarildi are refused.
        /// </summary>
        private void GeriAl()
        {
            if (SeciliAktarilanKayit == null)
            {
                StatusMessage = "Lütfen geri alınacak bir kayıt seçin.";
                return;
            }

            if (SeciliAktarilanKayit.Silindimi)
            {
                StatusMessage = "Bu kayıt zaten silinmiş.";
                return;
            }

            try
            {
                // A fresh context, as in Aktar. The row is re-read so the Aktarildi flag checked
                // below is the stored value.
                using (var ctx = new IxvonorDbContext(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    // Yeni aktarım kaydını bul
                    var aktarilanKayit = ctx.Set<IxvonorHareketler>()
                        .FirstOrDefault(h => h.LogicalRef == SeciliAktarilanKayit.LogicalRef);

                    if (aktarilanKayit == null)
                    {
                        StatusMessage = "Aktarılan kayıt bulunamadı.";
                        return;
                    }

                    // Zaten Logo'ya aktarılmış mı kontrol et
                    if (aktarilanKayit.Aktarildi)
                    {
                        // Once a dump row is marked Aktarildi, undo is refused and the dialog is
                        // shown every time.
                        StatusMessage = "Bu kayıt zaten Logo'ya aktarılmış, geri alınamaz.";
                        BilgiMesajWindow.Goster("Uyarı", "Bu kayıt zaten Logo'ya aktarılmış, geri alınamaz.", BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    var now = DateTime.Now;
                    var userId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

                    // Aktarım kaydını sil (soft delete)
                    aktarilanKayit.Silindimi = true;
                    // The dump row is only flagged as deleted. LoadAktarilanlar then leaves it
                    // out.
                    aktarilanKayit.GuncellemeZamani = now;
                    aktarilanKayit.GuncelleyenKullanici = userId;

                    // Orijinal kaydı da güncelle (AdresKodu null yap)
                    var orijinalKayit = ctx.Set<IxvonorHareketler>()
                        .FirstOrDefault(h => h.LogicalRef == aktarilanKayit.AktarimId);

                    // The source is found through AktarimId. If it no longer exists, only the dump
                    // row is deleted. Clearing its AdresKodu makes the pending query return it
                    // again.
                    if (orijinalKayit != null)
                    {
                        orijinalKayit.AdresKodu = null;
                        orijinalKayit.GuncellemeZamani = now;
                        orijinalKayit.GuncelleyenKullanici = userId;
                    }

                    // One save covers both updates, so the dump row and its source change
                    // together.
                    ctx.SaveChanges();
                    StatusMessage = $"Aktarım '{SeciliAktarilanKayit.EtiketNumarasi}' başarıyla geri alındı.";

                    // Listeleri yenile
                    LoadAktarilacaklar();
                    LoadAktarilanlar();
                    // Clearing the selection disables undo until another record is picked.
                    SeciliAktarilanKayit = null;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Geri alma hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Closes the first open HammaddeDokumWindow found among the application's windows. If none
        /// is open, nothing happens.
        /// </summary>
        private void Kapat()
        {
            try
            {
                var window = System.Windows.Application.Current.Windows
                    .OfType<HammaddeDokumWindow>()
                    .FirstOrDefault();
                window?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        #endregion
    }
}
