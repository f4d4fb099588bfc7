/*
 * Lists the freeze-dry raw-material entry labels of a season that have no live post-production
 * transfer yet, and moves a chosen label to a target warehouse by writing a paired exit ('C') and
 * entry ('G') movement row. Setting SeciliSezon reloads both the pending list (Aktarilacaklar) and
 * the transferred list (Aktarilanlar) through direct SQL queries. Transfer and undo each open
 * their own IxvonorDbContext. The two list selections exclude each other, and every selection
 * change re-evaluates the command states. Undo soft-deletes all live transfer rows of a label
 * unless one of them is already flagged Aktarildi.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    public class FdUretimSonrasiTransferViewModel : BaseViewModel
    {
        /// <summary>
        /// Used only to read the warehouse filter criteria in LoadDepolar; Aktar and GeriAl each
        /// open their own context per operation.
        /// </summary>
        private readonly IxvonorDbContext _context;

        private SezonDisplayItem _seciliSezon;
        private DepoDto _seciliHedefDepo;
        private FdTransferEtiketDto _seciliAktarilacakEtiket;
        private FdTransferKayitDto _seciliAktarilanKayit;

        private const int KaynakEvrakTipi = (int)NorveliaVeLogoEvrakTipi.HammddeGirisiFreezeDry;
        /// <summary>
        /// Document type stamped on both rows a transfer writes. The same value is used to detect
        /// an existing transfer, both in SQL and in the LINQ checks that cast h.EvrakTipi to int.
        /// </summary>
        private const int TransferEvrakTipi = (int)NorveliaVeLogoEvrakTipi.UretimSonrasiTransferFreezeDry;

        public ObservableCollection<SezonDisplayItem> Sezonlar { get; } = new ObservableCollection<SezonDisplayItem>();
        public ObservableCollection<DepoDto> Depolar { get; } = new ObservableCollection<DepoDto>();
        public ObservableCollection<FdTransferEtiketDto> Aktarilacaklar { get; } = new ObservableCollection<FdTransferEtiketDto>();
        public ObservableCollection<FdTransferKayitDto> Aktarilanlar { get; } = new ObservableCollection<FdTransferKayitDto>();

        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            // There is no equality check, so assigning the same season again reloads both lists.
            // Assigning null only raises the change and leaves the old lists on screen.
            set { _seciliSezon = value; OnPropertyChanged(nameof(SeciliSezon)); if (value != null) { LoadAktarilacaklar(); LoadAktarilanlar(); } }
        }

        public DepoDto SeciliHedefDepo
        {
            get => _seciliHedefDepo;
            // Only AktarCommand depends on the target warehouse, so GeriAlCommand is not
            // re-evaluated here.
            set { _seciliHedefDepo = value; OnPropertyChanged(nameof(SeciliHedefDepo)); (AktarCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
        }

        public FdTransferEtiketDto SeciliAktarilacakEtiket
        {
            get => _seciliAktarilacakEtiket;
            // Clearing the other selection calls its setter with null, and that setter's null
            // check stops the two setters from clearing each other in a loop.
            set { _seciliAktarilacakEtiket = value; OnPropertyChanged(nameof(SeciliAktarilacakEtiket)); if (value != null) SeciliAktarilanKayit = null; (AktarCommand as RelayCommand)?.RaiseCanExecuteChanged(); (GeriAlCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
        }

        public FdTransferKayitDto SeciliAktarilanKayit
        {
            get => _seciliAktarilanKayit;
            // Mirrors SeciliAktarilacakEtiket, so at most one of the two selections is non-null
            // and only one of Aktar or GeriAl can be enabled.
            set { _seciliAktarilanKayit = value; OnPropertyChanged(nameof(SeciliAktarilanKayit)); if (value != null) SeciliAktarilacakEtiket = null; (AktarCommand as RelayCommand)?.RaiseCanExecuteChanged(); (GeriAlCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// Shows firm 0 when no firm is selected, because it uses GetValueOrDefault, and shows
        /// period "01" when none is set.
        /// </summary>
        public string SessionInfo => $"Firma: {CurrentUserSession.SeciliFirmaNo.GetValueOrDefault()} | Dönem: {CurrentUserSession.SeciliDonemNo ?? "01"} | Kullanıcı: {CurrentUserSession.User?.KullaniciAdi ?? ""}";

        public ICommand SezonSecCommand { get; }
        public ICommand AktarCommand { get; }
        public ICommand GeriAlCommand { get; }
        public ICommand KapatCommand { get; }

        public FdUretimSonrasiTransferViewModel()
        {
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            // The view passes the clicked season as the command parameter; SezonSec ignores any
            // parameter that is not a SezonDisplayItem.
            SezonSecCommand = new RelayCommand<object>(SezonSec, null);
            AktarCommand = new RelayCommand(Aktar, () => SeciliAktarilacakEtiket != null && SeciliHedefDepo != null);
            // This check uses the Aktarildi value shown in the list, so GeriAl re-reads the rows
            // and checks the flag again before deleting.
            GeriAlCommand = new RelayCommand(GeriAl, () => SeciliAktarilanKayit != null && !SeciliAktarilanKayit.Aktarildi);
            KapatCommand = new RelayCommand(Kapat, null);
            // Seasons load first; LoadSezonlar selects the first season, which runs both list
            // queries during construction, before the warehouses are loaded.
            LoadSezonlar();
            LoadDepolar();
        }

        /// <summary>
        /// Data is already loaded synchronously by the constructor. This only sets the ready
        /// message, which replaces the label count that LoadAktarilacaklar wrote.
        /// </summary>
        public override Task LoadAsync()
        {
            StatusMessage = "Hazır. Sezon ve hedef depo seçip transfer edilecek etiketi seçin.";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Read from the session on each use, so every query uses the session's current connection
        /// string.
        /// </summary>
        private string ConnStr => CurrentUserSession.ConnectionString;
        /// <summary>
        /// Falls back to firm 126 when no firm is selected. This number is built directly into the
        /// view names used by the SQL below, for example VIEW_IXVONOR_DEPOLAR_126. TransferSatiri
        /// instead writes 0 in that case.
        /// </summary>
        private int FirmaNo => CurrentUserSession.SeciliFirmaNo ?? 126;

        /// <summary>
        /// Reads active, visible seasons ordered by code into a local list, so the bound collection
        /// changes only after the reader has finished. Any exception is caught with no message, and
        /// Sezonlar keeps whatever it held before.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var liste = new List<SezonDisplayItem>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", conn))
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            liste.Add(new SezonDisplayItem { LogicalRef = Convert.ToInt32(rd["LOGICALREF"]), DisplayText = rd["KODU"]?.ToString() });
                }
                Sezonlar.Clear();
                foreach (var s in liste) Sezonlar.Add(s);
                // With no seasons, nothing is selected and both label lists stay empty.
                if (Sezonlar.Count > 0) { Sezonlar[0].IsSelected = true; SeciliSezon = Sezonlar[0]; }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads the target warehouses for the current firm's warehouse view, optionally narrowed
        /// by an extra criterion configured for the transfer document type. If this fails, the
        /// error text goes to StatusMessage.
        /// </summary>
        private void LoadDepolar()
        {
            try
            {
                // Stays empty when no criterion is configured or reading it fails; the query then
                // returns every warehouse in the view.
                string ek = "";
                try
                {
                    // When several active criteria rows exist for the transfer type, the one with
                    // the highest LogicalRef wins.
                    var uyg = _context.EvrakTipiKriterler.Where(x => x.EvrakTipi == TransferEvrakTipi && x.Aktif).OrderByDescending(x => x.LogicalRef).FirstOrDefault();
                    if (uyg != null && !string.IsNullOrWhiteSpace(uyg.DepoEkKriter)) ek = WPF.Services.KriterGuvenlik.Temizle(uyg.DepoEkKriter, "FdUretimSonrasiTransfer.DepoEkKriter");
                }
                catch (Exception) { }

                var liste = new List<DepoDto>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // FirmaNo selects the firm-specific view name, and WhereEkle attaches the
                    // cleaned criterion to the base query.
                    var sql = WPF.Services.KriterGuvenlik.WhereEkle($"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{FirmaNo} ORDER BY DEPONO", ek);
                    using (var cmd = new SqlCommand(sql, conn))
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            liste.Add(new DepoDto { LogicalRef = Convert.ToInt32(rd["LOGICALREF"]), DepoNo = Convert.ToInt16(rd["DEPONO"]), DepoAdi = rd["DEPOADI"]?.ToString() });
                }
                Depolar.Clear();
                foreach (var d in liste) Depolar.Add(d);
                // Auto-selects a target only when exactly one warehouse exists; with two or more,
                // the user must choose, so AktarCommand stays disabled.
                if (Depolar.Count == 1) SeciliHedefDepo = Depolar[0];
            }
            catch (Exception ex) { StatusMessage = $"Depo yükleme hatası: {ex.Message}"; }
        }

        /// <summary>
        /// Returns early when no season is selected. The season is matched by its display code
        /// against h.SEZON, not by SezonId.
        /// </summary>
        private void LoadAktarilacaklar()
        {
            try
            {
                if (SeciliSezon == null) return;
                string sezon = SeciliSezon.DisplayText;
                var liste = new List<FdTransferEtiketDto>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // Picks non-deleted entry ('G') rows of the source type in the season that
                    // have no non-deleted transfer row with the same label number, whether 'C' or
                    // 'G'. An undone transfer is soft-deleted, so its label shows up here again.
                    // The LEFT JOINs keep a row even when its stock or warehouse is missing from
                    // the views, leaving those names null.
                    var sql = $@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.STOKID, s.STOKKODU, s.STOKADI,
                               h.MIKTAR, h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.PALETAGIRLIK, h.TRANSPALETAGIRLIK,
                               h.ORJNET, h.ORJBRUT, h.BIRIMID, h.BIRIMKODU, h.SEZON, h.SEZONID, h.TARIH,
                               h.ACIKLAMA, h.BELGENO, h.DEPOID, h.DEPONO, d.DEPOADI,
                               h.PARTIID, h.SELEID, h.PALETID, h.TRANSPALETID, h.BOLGEID, h.KALITEID,
                               h.MAKINEID, h.VARDIYAID, h.CESITID, h.URETICIID, h.PLAKAID, h.LOJISTIKFIRMAID,
                               h.GGNLOTNOID, h.MUSTERIID
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{FirmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{FirmaNo} d ON h.DEPOID = d.LOGICALREF
                        WHERE h.EVRAKTIPI = @kaynak AND h.GIRISCIKISTIPI = 'G'
                          AND h.SEZON = @sezon AND ISNULL(h.SILINIDIMI,0) = 0
                          AND NOT EXISTS (SELECT 1 FROM IXVONOR_HAREKETLER t
                                          WHERE t.ETIKETNUMARASI = h.ETIKETNUMARASI
                                            AND t.EVRAKTIPI = @transfer AND ISNULL(t.SILINIDIMI,0) = 0)
                        ORDER BY h.ETIKETNUMARASI DESC";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@kaynak", KaynakEvrakTipi);
                        cmd.Parameters.AddWithValue("@transfer", TransferEvrakTipi);
                        cmd.Parameters.AddWithValue("@sezon", sezon);
                        // NULL numeric columns map to 0, NULL nullable IDs stay null, and a NULL
                        // TARIH becomes the current time. KaynakDepoId is therefore 0 when the
                        // source row has no DEPOID.
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                                liste.Add(new FdTransferEtiketDto
                                {
                                    LogicalRef = Convert.ToInt32(rd["LOGICALREF"]),
                                    EtiketNumarasi = Convert.ToInt64(rd["ETIKETNUMARASI"]),
                                    StokId = rd["STOKID"] != DBNull.Value ? Convert.ToInt32(rd["STOKID"]) : 0,
                                    StokKodu = rd["STOKKODU"]?.ToString(),
                                    StokAdi = rd["STOKADI"]?.ToString(),
                                    Miktar = rd["MIKTAR"] != DBNull.Value ? Convert.ToDouble(rd["MIKTAR"]) : 0,
                                    NetAgirlik = rd["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rd["NETAGIRLIK"]) : 0,
                                    BrutAgirlik = rd["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rd["BRUTAGIRLIK"]) : 0,
                                    Dara = rd["DARA"] != DBNull.Value ? Convert.ToDouble(rd["DARA"]) : 0,
                                    PaletAgirlik = rd["PALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rd["PALETAGIRLIK"]) : 0,
                                    TransPaletAgirlik = rd["TRANSPALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rd["TRANSPALETAGIRLIK"]) : 0,
                                    OrjNet = rd["ORJNET"] != DBNull.Value ? Convert.ToDouble(rd["ORJNET"]) : 0,
                                    OrjBrut = rd["ORJBRUT"] != DBNull.Value ? Convert.ToDouble(rd["ORJBRUT"]) : 0,
                                    BirimId = rd["BIRIMID"] != DBNull.Value ? Convert.ToInt32(rd["BIRIMID"]) : null,
                                    BirimKodu = rd["BIRIMKODU"]?.ToString(),
                                    Sezon = rd["SEZON"]?.ToString(),
                                    SezonId = rd["SEZONID"] != DBNull.Value ? Convert.ToInt32(rd["SEZONID"]) : null,
                                    Tarih = rd["TARIH"] != DBNull.Value ? Convert.ToDateTime(rd["TARIH"]) : DateTime.Now,
                                    Aciklama = rd["ACIKLAMA"]?.ToString(),
                                    BelgeNo = rd["BELGENO"]?.ToString(),
                                    KaynakDepoId = rd["DEPOID"] != DBNull.Value ? Convert.ToInt32(rd["DEPOID"]) : 0,
                                    KaynakDepoNo = rd["DEPONO"] != DBNull.Value ? Convert.ToInt16(rd["DEPONO"]) : (short)0,
                                    KaynakDepoAdi = rd["DEPOADI"]?.ToString(),
                                    PartiId = rd["PARTIID"] != DBNull.Value ? Convert.ToInt32(rd["PARTIID"]) : null,
                                    SeleId = rd["SELEID"] != DBNull.Value ? Convert.ToInt32(rd["SELEID"]) : null,
                                    PaletId = rd["PALETID"] != DBNull.Value ? Convert.ToInt32(rd["PALETID"]) : null,
                                    TransPaletId = rd["TRANSPALETID"] != DBNull.Value ? Convert.ToInt32(rd["TRANSPALETID"]) : null,
                                    BolgeId = rd["BOLGEID"] != DBNull.Value ? Convert.ToInt32(rd["BOLGEID"]) : null,
                                    KaliteId = rd["KALITEID"] != DBNull.Value ? Convert.ToInt32(rd["KALITEID"]) : null,
                                    MakineId = rd["MAKINEID"] != DBNull.Value ? Convert.ToInt32(rd["MAKINEID"]) : null,
                                    VardiyaId = rd["VARDIYAID"] != DBNull.Value ? Convert.ToInt32(rd["VARDIYAID"]) : null,
                                    CesitId = rd["CESITID"] != DBNull.Value ? Convert.ToInt32(rd["CESITID"]) : null,
                                    UreticiId = rd["URETICIID"] != DBNull.Value ? Convert.ToInt32(rd["URETICIID"]) : null,
                                    PlakaId = rd["PLAKAID"] != DBNull.Value ? Convert.ToInt32(rd["PLAKAID"]) : null,
                                    LojistikFirmaId = rd["LOJISTIKFIRMAID"] != DBNull.Value ? Convert.ToInt32(rd["LOJISTIKFIRMAID"]) : null,
                                    GgnLotNoId = rd["GGNLOTNOID"] != DBNull.Value ? Convert.ToInt32(rd["GGNLOTNOID"]) : null,
                                    MusteriId = rd["MUSTERIID"] != DBNull.Value ? Convert.ToInt32(rd["MUSTERIID"]) : null
                                });
                    }
                }
                Aktarilacaklar.Clear();
                foreach (var s in liste) Aktarilacaklar.Add(s);
                // For example, with 12 matching rows the status reads "12 transfer edilebilir
                // etiket."
                StatusMessage = $"{Aktarilacaklar.Count} transfer edilebilir etiket.";
            }
            catch (Exception ex) { StatusMessage = "Aktarılacaklar yüklenemedi: " + ex.Message; }
        }

        /// <summary>
        /// Lists the season's transfers from their entry ('G') rows. Any exception is caught and
        /// the list is left unchanged.
        /// </summary>
        private void LoadAktarilanlar()
        {
            try
            {
                if (SeciliSezon == null) return;
                string sezon = SeciliSezon.DisplayText;
                var liste = new List<FdTransferKayitDto>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // The 'G' row's warehouse is the target (hd). The source warehouse name comes
                    // from the live 'C' row with the same label number, joined as c and then kd.
                    // AKTARILDI is read as 0 when NULL, so a missing flag counts as not
                    // transferred.
                    var sql = $@"
                        SELECT g.ETIKETNUMARASI, s.STOKKODU, s.STOKADI, g.MIKTAR, g.NETAGIRLIK, g.BRUTAGIRLIK,
                               g.BIRIMKODU, g.SEZON, g.KAYITZAMANI, ISNULL(g.AKTARILDI,0) AS AKTARILDI,
                               hd.DEPOADI AS HEDEFDEPO, kd.DEPOADI AS KAYNAKDEPO
                        FROM IXVONOR_HAREKETLER g
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{FirmaNo} s ON g.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{FirmaNo} hd ON g.DEPOID = hd.LOGICALREF
                        LEFT JOIN IXVONOR_HAREKETLER c ON c.ETIKETNUMARASI = g.ETIKETNUMARASI
                              AND c.EVRAKTIPI = @transfer AND c.GIRISCIKISTIPI = 'C' AND ISNULL(c.SILINIDIMI,0) = 0
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{FirmaNo} kd ON c.DEPOID = kd.LOGICALREF
                        WHERE g.EVRAKTIPI = @transfer AND g.GIRISCIKISTIPI = 'G'
                          AND g.SEZON = @sezon AND ISNULL(g.SILINIDIMI,0) = 0
                        ORDER BY g.ETIKETNUMARASI DESC";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@transfer", TransferEvrakTipi);
                        cmd.Parameters.AddWithValue("@sezon", sezon);
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                                liste.Add(new FdTransferKayitDto
                                {
                                    EtiketNumarasi = Convert.ToInt64(rd["ETIKETNUMARASI"]),
                                    StokKodu = rd["STOKKODU"]?.ToString(),
                                    StokAdi = rd["STOKADI"]?.ToString(),
                                    Miktar = rd["MIKTAR"] != DBNull.Value ? Convert.ToDouble(rd["MIKTAR"]) : 0,
                                    NetAgirlik = rd["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rd["NETAGIRLIK"]) : 0,
                                    BrutAgirlik = rd["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rd["BRUTAGIRLIK"]) : 0,
                                    BirimKodu = rd["BIRIMKODU"]?.ToString(),
                                    Sezon = rd["SEZON"]?.ToString(),
                                    KaynakDepoAdi = rd["KAYNAKDEPO"]?.ToString(),
                                    HedefDepoAdi = rd["HEDEFDEPO"]?.ToString(),
                                    AktarimZamani = rd["KAYITZAMANI"] != DBNull.Value ? Convert.ToDateTime(rd["KAYITZAMANI"]) : DateTime.Now,
                                    Aktarildi = rd["AKTARILDI"] != DBNull.Value && Convert.ToBoolean(rd["AKTARILDI"])
                                });
                    }
                }
                Aktarilanlar.Clear();
                foreach (var s in liste) Aktarilanlar.Add(s);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Repeats the CanExecute checks so a direct call without a label or target gives a message
        /// instead of an exception.
        /// </summary>
        private void Aktar()
        {
            var secili = SeciliAktarilacakEtiket;
            if (secili == null) { StatusMessage = "Transfer edilecek etiketi seçin."; return; }
            if (SeciliHedefDepo == null) { StatusMessage = "Hedef depo seçin."; return; }
            // Compared by LogicalRef. A label whose source DEPOID was NULL has KaynakDepoId 0, so
            // this check does not stop it.
            if (SeciliHedefDepo.LogicalRef == secili.KaynakDepoId)
            {
                WPF.Views.BilgiMesajWindow.Goster("Geçersiz Hedef", "Kaynak depo ile hedef depo aynı olamaz.", WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            try
            {
                IsBusy = true;
                // One timestamp is shared by both rows, so their KayitZamani and Tarih are equal.
                var now = DateTime.Now;
                int userId = CurrentUserSession.User?.LogicalRef ?? 0;
                string userKodu = CurrentUserSession.User?.KullaniciAdi;

                // 1) Aynı etiket zaten transfer edilmiş mi? Çift transferi önle
                using (var ctx = new IxvonorDbContext(ConnStr))
                {
                    // The database is checked again at click time because the pending list may be
                    // stale. When a live transfer row already exists, both lists are reloaded so
                    // the label drops off the pending list.
                    bool zatenVar = ctx.Set<IxvonorHareketler>().Any(h => h.EtiketNumarasi == secili.EtiketNumarasi && (int)h.EvrakTipi == TransferEvrakTipi && !h.Silindimi);
                    if (zatenVar) { StatusMessage = "Bu etiket zaten transfer edilmiş."; LoadAktarilacaklar(); LoadAktarilanlar(); return; }

                    // 2) Çıkış kaydı (C) — kaynak depodan
                    var cikis = TransferSatiri(secili, now, userId, userKodu, "C", secili.KaynakDepoId, secili.KaynakDepoNo);
                    // 3) Giriş kaydı (G) — hedef depoya
                    var giris = TransferSatiri(secili, now, userId, userKodu, "G", SeciliHedefDepo.LogicalRef, SeciliHedefDepo.DepoNo);

                    ctx.Set<IxvonorHareketler>().Add(cikis);
                    ctx.Set<IxvonorHareketler>().Add(giris);
                    // Both inserts go through one SaveChanges, which by default runs in a single
                    // transaction: either both rows are stored or neither is.
                    ctx.SaveChanges();
                }

                // Logged against IXVONOR_HAREKETLER with the label number as the record key. The
                // message includes stock code, net weight to two decimals, and source and target
                // names.
                WPF.Services.LogServisi.Aksiyon("FdUretimSonrasiTransfer", "Transfer", "IXVONOR_HAREKETLER", null, secili.EtiketNumarasi,
                    $"FD üretim sonrası transfer. Stok {secili.StokKodu}, Net {secili.NetAgirlik:N2} kg. {secili.KaynakDepoAdi} → {SeciliHedefDepo.DepoAdi}.");

                StatusMessage = $"Etiket {secili.EtiketNumarasi} transfer edildi: {secili.KaynakDepoAdi} → {SeciliHedefDepo.DepoAdi}.";
                // After reloading, the label is gone from the pending list and appears in the
                // transferred list. The reload does not clear the selection, so the next line does
                // it, which also disables AktarCommand.
                LoadAktarilacaklar(); LoadAktarilanlar();
                SeciliAktarilacakEtiket = null;
            }
            catch (Exception ex) { WPF.Views.BilgiMesajWindow.Goster("Hata", "Transfer başarısız: " + ex.Message, WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Builds one transfer movement row. The 'C' and 'G' rows differ only in girisCikis, depoId
        /// and depoNo. AktarimId stores the source entry row's LogicalRef, linking both rows back
        /// to it. A null BirimId becomes 0, and Firmano is 0 when no firm is selected. Aktarildi
        /// starts false, which is the flag GeriAl checks before undoing.
        /// </summary>
        private IxvonorHareketler TransferSatiri(FdTransferEtiketDto e, DateTime now, int userId, string userKodu, string girisCikis, int depoId, short depoNo)
        {
            return new IxvonorHareketler
            {
                EtiketNumarasi = e.EtiketNumarasi,
                KayitZamani = now,
                KayitEdenKullanici = userId,
                KullaniciId = userId,
                KullaniciKodu = userKodu,
                Tarih = now,
                StokId = e.StokId,
                PartiId = e.PartiId,
                Miktar = e.Miktar,
                BirimId = e.BirimId ?? 0,
                BirimKodu = e.BirimKodu,
                NetAgirlik = e.NetAgirlik,
                BrutAgirlik = e.BrutAgirlik,
                Dara = e.Dara,
                PaletAgirlik = e.PaletAgirlik,
                TransPaletAgirlik = e.TransPaletAgirlik,
                OrjNet = e.OrjNet,
                OrjBrut = e.OrjBrut,
                DepoId = depoId,
                DepoNo = depoNo,
                AdresId = null,
                AdresKodu = null,
                GirisCikisTipi = girisCikis,
                EvrakTipi = (NorveliaVeLogoEvrakTipi)TransferEvrakTipi,
                EvrakTipiAdi = "UretimSonrasiTransferFreezeDry",
                Sezon = e.Sezon,
                SezonId = e.SezonId,
                SeleId = e.SeleId,
                PaletId = e.PaletId,
                TransPaletId = e.TransPaletId,
                BolgeId = e.BolgeId,
                KaliteId = e.KaliteId,
                MakineId = e.MakineId,
                VardiyaId = e.VardiyaId,
                CesitId = e.CesitId,
                UreticiId = e.UreticiId,
                PlakaId = e.PlakaId,
                LojistikFirmaId = e.LojistikFirmaId,
                GgnLotNoId = e.GgnLotNoId,
                MusteriId = e.MusteriId,
                Aciklama = e.Aciklama,
                BelgeNo = e.BelgeNo,
                AktarimId = e.LogicalRef,
                ManuelKayit = false,
                Satisildi = false,
                Silindimi = false,
                Aktarildi = false,
                Firmano = CurrentUserSession.SeciliFirmaNo ?? 0,
                Donemno = CurrentUserSession.SeciliDonemNo ?? "01",
                EntegrasyonId = 1,
                KioskId = 0
            };
        }

        /// <summary>
        /// Undoes a transfer by soft-deleting its rows. Exceptions end up in StatusMessage.
        /// </summary>
        private void GeriAl()
        {
            var secili = SeciliAktarilanKayit;
            if (secili == null) { StatusMessage = "Geri alınacak transferi seçin."; return; }
            try
            {
                using (var ctx = new IxvonorDbContext(ConnStr))
                {
                    // Normally returns the 'C' and 'G' pair, but every non-deleted transfer row
                    // with the label number is included.
                    var satirlar = ctx.Set<IxvonorHareketler>()
                        .Where(h => h.EtiketNumarasi == secili.EtiketNumarasi && (int)h.EvrakTipi == TransferEvrakTipi && !h.Silindimi)
                        .ToList();
                    if (satirlar.Count == 0) { StatusMessage = "Transfer satırı bulunamadı."; return; }
                    // If any row is flagged Aktarildi, the whole undo is refused and no row
                    // changes.
                    if (satirlar.Any(h => h.Aktarildi)) { WPF.Views.BilgiMesajWindow.Goster("Geri Alınamaz", "Bu transfer Logo'ya aktarılmış, geri alınamaz.", WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); return; }

                    var now = DateTime.Now;
                    int userId = CurrentUserSession.User?.LogicalRef ?? 0;
                    // Rows are only flagged deleted and stamped with the update time and user.
                    // Every query here filters on the deleted flag, so the label returns to the
                    // pending list.
                    foreach (var h in satirlar)
                    {
                        h.Silindimi = true;
                        h.GuncellemeZamani = now;
                        h.GuncelleyenKullanici = userId;
                    }
                    ctx.SaveChanges();
                }
                WPF.Services.LogServisi.Aksiyon("FdUretimSonrasiTransfer", "GeriAl", "IXVONOR_HAREKETLER", null, secili.EtiketNumarasi,
                    $"FD üretim sonrası transfer geri alındı (2 satır silindi). {secili.KaynakDepoAdi} → {secili.HedefDepoAdi}.");
                StatusMessage = $"Transfer '{secili.EtiketNumarasi}' geri alındı.";
                // Reloading moves the label back to the pending list; the selection is then
                // cleared, which disables GeriAlCommand.
                LoadAktarilacaklar(); LoadAktarilanlar(); SeciliAktarilanKayit = null;
            }
            catch (Exception ex) { StatusMessage = "Geri alma hatası: " + ex.Message; }
        }

        /// <summary>
        /// Clears IsSelected on every season before marking the chosen one, so only one is
        /// highlighted. The SeciliSezon setter then reloads both lists.
        /// </summary>
        private void SezonSec(object param)
        {
            if (param is SezonDisplayItem item)
            {
                foreach (var s in Sezonlar) s.IsSelected = false;
                item.IsSelected = true;
                SeciliSezon = item;
            }
        }

        /// <summary>
        /// Closes the first open window of this screen's type, if one is found. Any exception while
        /// closing is ignored.
        /// </summary>
        private void Kapat()
        {
            try
            {
                var pencere = System.Windows.Application.Current.Windows.OfType<Views.FdUretimSonrasiTransferWindow>().FirstOrDefault();
                pencere?.Close();
            }
            catch (Exception) { }
        }
    }
}
