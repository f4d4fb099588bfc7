/*
 * Lists the in-stock labels and open work orders for one season, then reassigns the checked labels
 * to a chosen work order as its production. The constructor loads the seasons and selects the
 * first one, and selecting a season runs both label and work-order loading. The full label set
 * lives in _tumEtiketler, while Etiketler holds only the rows that pass the label-number filter;
 * check marks live on the shared DTO objects, so hidden rows keep their checks. Aktar takes every
 * checked label from the full set and requires the same stock code as the order. It re-reads the
 * rows from the database, updates them in one save, writes a log entry and reloads both lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Input;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Stokta duran etiketleri seçili bir iş emrine üretim olarak aktarır.
    /// Etiket tipi (Üretim/MarketÜretim) işin tipine göre otomatik belirlenir:
    /// 3 (Logo Market Sipariş) → MarketUretim(15), diğerleri → Uretim(2).
    /// </summary>
    public class EtiketleriSipariseAktarViewModel : BaseViewModel
    {
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        private SezonDisplayItem _seciliSezon;
        private ObservableCollection<AktarEtiketDto> _etiketler;
        private ObservableCollection<AktarIsEmriDto> _isEmirleri;
        private AktarIsEmriDto _seciliIsEmri;

        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        /// <summary>
        /// Setting a non-null season reloads labels and work orders at once, on the calling thread.
        /// Setting null only stores the value, so both lists keep their previous contents.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                if (value != null)
                {
                    LoadEtiketler();
                    LoadIsEmirleri();
                }
            }
        }

        /// <summary>Tümü | Siparişe Bağlı | LOGO Market Sipariş ile sipariş üretimi</summary>
        public ObservableCollection<string> TipFiltreleri { get; } =
            new ObservableCollection<string> { "Tümü", "Siparişe Bağlı", "LOGO Market Sipariş" };
        private string _seciliTipFiltre = "Tümü";
        /// <summary>
        /// The type filter narrows only the work-order list; labels are not reloaded. Before any
        /// season is chosen, the value is stored and nothing is queried.
        /// </summary>
        public string SeciliTipFiltre
        {
            get => _seciliTipFiltre;
            set
            {
                _seciliTipFiltre = value;
                OnPropertyChanged(nameof(SeciliTipFiltre));
                if (SeciliSezon != null) LoadIsEmirleri();
            }
        }

        /// <summary>Etiket numarasında aranan metin (içeren eşleşme)</summary>
        private string _etiketNoFiltre = "";
        /// <summary>
        /// Every change re-filters the already loaded labels in memory; no database query runs
        /// while typing.
        /// </summary>
        public string EtiketNoFiltre
        {
            get => _etiketNoFiltre;
            set { _etiketNoFiltre = value; OnPropertyChanged(nameof(EtiketNoFiltre)); EtiketleriFiltrele(); }
        }

        /// <summary>Ekranda GÖRÜNEN etiketler (EtiketNoFiltre ile süzülmüş).
        /// Süzme seçimi kaldırmaz.</summary>
        public ObservableCollection<AktarEtiketDto> Etiketler
        {
            get => _etiketler;
            set { _etiketler = value; OnPropertyChanged(nameof(Etiketler)); }
        }

        public ObservableCollection<AktarIsEmriDto> IsEmirleri
        {
            get => _isEmirleri;
            set { _isEmirleri = value; OnPropertyChanged(nameof(IsEmirleri)); }
        }

        /// <summary>
        /// Raising CanExecuteChanged keeps the transfer button's enabled state in step with the
        /// selection, since AktarCommand's condition reads this property.
        /// </summary>
        public AktarIsEmriDto SeciliIsEmri
        {
            get => _seciliIsEmri;
            set
            {
                _seciliIsEmri = value;
                OnPropertyChanged(nameof(SeciliIsEmri));
                ((RelayCommand)AktarCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Computed on every read, with 0, "01" and an empty name as fallbacks when the session has
        /// no firm, period or user.
        /// </summary>
        public string SessionInfo =>
            $"Firma: {CurrentUserSession.SeciliFirmaNo ?? 0} | Dönem: {CurrentUserSession.SeciliDonemNo ?? "01"} | Kullanıcı: {CurrentUserSession.User?.KullaniciAdi ?? ""}";

        /// <summary>Yüklenen TÜM etiketler — kullanıcı Etiket No ile süzse
        /// bile seçili etiketler aktarıma dahil edilir (süzme ≠ seçimi kaldır).</summary>
        private readonly List<AktarEtiketDto> _tumEtiketler = new List<AktarEtiketDto>();

        /// <summary>Son yükleme özeti.</summary>
        private string _yuklemeDurumu = "";

        public ICommand SezonSecCommand { get; }
        public ICommand AktarCommand { get; }
        public ICommand TumunuSecCommand { get; }
        public ICommand SecimTemizleCommand { get; }
        public ICommand YenileCommand { get; }
        public ICommand KapatCommand { get; }

        /// <summary>
        /// Collections and commands are created before LoadSezonlar because loading the seasons
        /// selects the first one, which at once fills Etiketler and IsEmirleri. The database work
        /// therefore happens during construction.
        /// </summary>
        public EtiketleriSipariseAktarViewModel()
        {
            Sezonlar = new ObservableCollection<SezonDisplayItem>();
            Etiketler = new ObservableCollection<AktarEtiketDto>();
            IsEmirleri = new ObservableCollection<AktarIsEmriDto>();

            SezonSecCommand = new RelayCommand<object>(param => SezonSec(param));
            // The button is enabled only while a work order is selected; Aktar still checks the
            // selection itself.
            AktarCommand = new RelayCommand(Aktar, () => SeciliIsEmri != null);
            TumunuSecCommand = new RelayCommand(() => SetTumSecim(true));
            SecimTemizleCommand = new RelayCommand(() => SetTumSecim(false));
            // Refresh re-runs both season-dependent loads and does nothing when no season is
            // selected.
            YenileCommand = new RelayCommand(() =>
            {
                if (SeciliSezon != null) { LoadEtiketler(); LoadIsEmirleri(); }
            });
            KapatCommand = new RelayCommand(Kapat);

            LoadSezonlar();
        }

        /// <summary>
        /// The lists are already loaded by the constructor, so this only sets the status text. That
        /// replaces any load summary or error text the constructor produced.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            StatusMessage = "Hazır";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Parameters that are not a season item are ignored. Clearing every flag before marking
        /// the chosen item leaves exactly one season flagged. The status text set afterwards
        /// replaces the load summary that the season setter's reload wrote.
        /// </summary>
        private void SezonSec(object param)
        {
            if (param is SezonDisplayItem item)
            {
                foreach (var s in Sezonlar) s.IsSelected = false;
                item.IsSelected = true;
                SeciliSezon = item;
                StatusMessage = "Sezon seçildi: " + item.DisplayText;
            }
        }

        /// <summary>
        /// Acts only on the visible, filtered labels. With a filter active, "select all" leaves
        /// hidden labels untouched, and "clear" leaves hidden checks in place; those hidden checks
        /// still take part in Aktar.
        /// </summary>
        private void SetTumSecim(bool secili)
        {
            if (Etiketler == null) return;
            foreach (var e in Etiketler) e.IsSelected = secili;
        }

        /// <summary>
        /// Reads active, visible seasons ordered by code into a local list first. The bound
        /// collection is replaced only after the query succeeds. Any exception is swallowed without
        /// a status message, leaving the seasons list as it was.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var items = new List<SezonDisplayItem>();
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", conn))
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            items.Add(new SezonDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(dr["LOGICALREF"]),
                                DisplayText = dr["KODU"]?.ToString()
                            });
                        }
                    }
                }
                Sezonlar.Clear();
                foreach (var i in items) Sezonlar.Add(i);
                // Auto-selecting the first season triggers the label and work-order loads through
                // the SeciliSezon setter.
                if (Sezonlar.Count > 0)
                {
                    Sezonlar[0].IsSelected = true;
                    SeciliSezon = Sezonlar[0];
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds the full in-stock label set for the selected season into _tumEtiketler, then
        /// passes it through the current label-number filter.
        /// </summary>
        private void LoadEtiketler()
        {
            try
            {
                // With no season, both label collections and the load summary are emptied so that
                // no stale rows remain.
                if (SeciliSezon?.LogicalRef == null)
                {
                    _tumEtiketler.Clear(); Etiketler.Clear(); _yuklemeDurumu = "";
                    return;
                }
                // The firm number becomes part of the view names in the query, so each firm reads
                // its own stock and customer views. 126 is used when the session has no firm
                // selected.
                var firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                // When no firm account is defined, the @firmaCari IS NOT NULL branch of the query
                // is false. Only SerbestUretim labels can then qualify.
                int? firmaCari = Helpers.FirmaCariHelper.CariId();
                var list = new List<AktarEtiketDto>();
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    // Keeps incoming ('G') rows that are not deleted, transferred, locked or sold
                    // and belong to the season. A row must be either SerbestUretim, or one of the
                    // four listed types owned by the firm's own account. NOT EXISTS drops any
                    // label number that has a non-deleted outgoing ('C') row, so only labels still
                    // in stock remain. Rows are sorted by label number, newest first.
                    using (var cmd = new SqlCommand($@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.STOKID, s.STOKKODU, s.STOKADI,
                               h.MIKTAR, h.NETAGIRLIK, h.BRUTAGIRLIK, h.BIRIMKODU, h.SEZON,
                               h.EVRAKTIPI, h.EVRAKTIPIADI, h.MUSTERIID, m.UNVAN AS MUSTERIADI
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firma} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firma} m ON h.MUSTERIID = m.LOGICALREF
                        WHERE h.GIRISCIKISTIPI = 'G'
                          AND ISNULL(h.SILINIDIMI, 0) = 0
                          -- DOKUNULMAZ ETİKETLER LİSTELENMEZ: Logo'ya aktarılmış,
                          -- araç yüklemede kilitlenmiş veya satılmış/sevk edilmiş
                          -- etiketin iş emri/müşterisi değiştirilemez.
                          -- (Aktar sırasında ayrıca DB'den TAZE olarak yeniden kontrol
                          --  edilir; liste ekranda dururken durum değişebilir.)
                          AND ISNULL(h.AKTARILDI, 0) = 0
                          AND ISNULL(h.KILITLI, 0) = 0
                          AND ISNULL(h.SATILDI, 0) = 0
                          AND h.SEZONID = @sezon
                          AND ( h.EVRAKTIPI = {(int)IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.SerbestUretim}
                                OR (@firmaCari IS NOT NULL
                                    AND h.EVRAKTIPI IN ({(int)IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.Uretim},
                                                        {(int)IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.SevkiyatEmri},
                                                        {(int)IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.MarketUretim},
                                                        {(int)IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.ServisFisi})
                                    AND h.MUSTERIID = @firmaCari) )
                          AND NOT EXISTS (
                              SELECT 1 FROM IXVONOR_HAREKETLER c
                              WHERE c.ETIKETNUMARASI = h.ETIKETNUMARASI
                                AND c.GIRISCIKISTIPI = 'C'
                                AND ISNULL(c.SILINIDIMI, 0) = 0)
                        ORDER BY h.ETIKETNUMARASI DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@sezon", SeciliSezon.LogicalRef);
                        // A missing firm account is sent as SQL NULL with an explicit Int type,
                        // which the query's IS NOT NULL test relies on.
                        cmd.Parameters.Add("@firmaCari", System.Data.SqlDbType.Int).Value =
                            firmaCari.HasValue ? firmaCari.Value : DBNull.Value;
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // A NULL document type becomes 0, and that 0 is passed to the
                                // title helper.
                                var evrakTipi = dr["EVRAKTIPI"] != DBNull.Value ? Convert.ToInt32(dr["EVRAKTIPI"]) : 0;
                                // NULL numeric columns become 0 and NULL text columns become "",
                                // so the DTOs never carry DBNull values.
                                list.Add(new AktarEtiketDto
                                {
                                    LogicalRef = Convert.ToInt32(dr["LOGICALREF"]),
                                    EtiketNumarasi = dr["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(dr["ETIKETNUMARASI"]) : 0,
                                    StokId = dr["STOKID"] != DBNull.Value ? Convert.ToInt32(dr["STOKID"]) : 0,
                                    StokKodu = dr["STOKKODU"]?.ToString() ?? "",
                                    StokAdi = dr["STOKADI"]?.ToString() ?? "",
                                    Miktar = dr["MIKTAR"] != DBNull.Value ? Convert.ToDouble(dr["MIKTAR"]) : 0,
                                    NetAgirlik = dr["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(dr["NETAGIRLIK"]) : 0,
                                    BrutAgirlik = dr["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(dr["BRUTAGIRLIK"]) : 0,
                                    BirimKodu = dr["BIRIMKODU"]?.ToString() ?? "",
                                    Sezon = dr["SEZON"]?.ToString() ?? "",
                                    EvrakTipi = evrakTipi,
                                    EvrakTipiAdi = Helpers.EtiketBaslikHelper.Baslik(evrakTipi, dr["EVRAKTIPIADI"]?.ToString()),
                                    MusteriAdi = dr["MUSTERIADI"]?.ToString() ?? ""
                                });
                            }
                        }
                    }
                }
                // The full set is replaced only after the reader finishes, so a failed query
                // leaves the old list and shows the error instead. The new DTO objects replace the
                // old ones, so checks made before the reload are not carried over.
                _tumEtiketler.Clear();
                _tumEtiketler.AddRange(list);
                // Without a firm account, the summary warns that only SerbestUretim labels were
                // listed.
                var cariNote = firmaCari.HasValue
                    ? ""
                    : "  (UYARI: Firma cari kodu tanımlı değil — Yönetim > Entegrasyon. Yalnızca serbest üretim etiketleri listelendi.)";
                _yuklemeDurumu = $"{_tumEtiketler.Count} etiket (stokta) listelendi.{cariNote}";
                // Re-filtering after the load fills the visible list and rebuilds the status text
                // from _yuklemeDurumu.
                EtiketleriFiltrele();
            }
            catch (Exception ex)
            {
                StatusMessage = "Etiket listeleme hatası: " + ex.Message;
            }
        }

        /// <summary>Etiket No filtresi GÖRÜNÜMÜ süzer (içeren eşleşme) — SEÇİMİ
        /// kaldırmaz: seçili ama filtre dışına düşen etiketler için sayı uyarısı verilir.</summary>
        private void EtiketleriFiltrele()
        {
            // Etiketler is null only before the constructor assigns it; the EtiketNoFiltre field
            // initializer runs earlier, but its setter is not called then.
            if (Etiketler == null) return;
            // Trimming means a filter of only spaces counts as no filter.
            var filtre = (EtiketNoFiltre ?? "").Trim();
            // The match is a case-insensitive substring test on the decimal label number. For
            // example, "45" matches both 12345 and 45001. An empty filter shows the full set.
            List<AktarEtiketDto> gorunur = string.IsNullOrEmpty(filtre)
                ? _tumEtiketler
                : _tumEtiketler.Where(e => e.EtiketNumarasi.ToString().IndexOf(filtre, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            // The collection is cleared and refilled rather than reassigned, so the bound instance
            // stays the same.
            Etiketler.Clear();
            foreach (var e in gorunur) Etiketler.Add(e);

            // The status text always starts with the last load summary, so filtering never loses
            // the load count or the account warning.
            var durum = _yuklemeDurumu ?? "";
            if (!string.IsNullOrEmpty(filtre))
            {
                durum += $"  Etiket no filtresi '{filtre}': {Etiketler.Count} kayıt görünüyor.";
                // Checked labels outside the visible set are counted by LogicalRef. With 10
                // loaded, 3 visible and 2 hidden checked, the text reports 2 more checked labels.
                // The count is recomputed only when the filter or the load changes, not when a
                // checkbox changes.
                var gorunenRefler = new HashSet<int>(gorunur.Select(e => e.LogicalRef));
                var seciliFiltreDisi = _tumEtiketler.Count(e => e.IsSelected && !gorunenRefler.Contains(e.LogicalRef));
                if (seciliFiltreDisi > 0)
                    durum += $" Filtre dışında {seciliFiltreDisi} işaretli etiket daha var; aktarıma DAHİL edilecek.";
            }
            StatusMessage = durum;
        }

        /// <summary>
        /// Builds the work-order list for the selected season from the EF context, the stock and
        /// customer views and the order masters. Only orders whose remaining quantity is above zero
        /// are kept.
        /// </summary>
        private void LoadIsEmirleri()
        {
            try
            {
                int? sezonId = SeciliSezon?.LogicalRef;
                // Without a season, the list is emptied and nothing is queried.
                if (sezonId == null)
                {
                    IsEmirleri.Clear();
                    return;
                }
                // Seçili sezonun iş emirleri.
                var cs = CurrentUserSession.ConnectionString;
                var firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                var list = new List<AktarIsEmriDto>();
                using (var db = new IxvonorDbContext(cs))
                {
                    // The query keeps active orders that are not shipment-approved, not fully
                    // loaded and in the season, newest first. The type filter is applied later in
                    // memory.
                    var emirler = db.Set<IXVONOR.Core.Entities.IxvonorIsEmri>()
                        .Where(x => x.Aktif && !x.SevkiyatOnay && !x.YuklemeTamamlandimi && x.SezonId == sezonId.Value)
                        .OrderByDescending(x => x.LogicalRef)
                        .ToList();

                    // Stok ve müşteri kodu/adı görünümlerden okunur.
                    var stokMap = new Dictionary<int, KeyValuePair<string, string>>();
                    // Both views are read whole into lookups keyed by LOGICALREF; if a key
                    // repeats, the last row read wins.
                    var musteriMap = new Dictionary<int, KeyValuePair<string, string>>();
                    using (var conn = new SqlConnection(cs))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firma}", conn))
                        using (var dr = cmd.ExecuteReader())
                            while (dr.Read())
                                stokMap[Convert.ToInt32(dr["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(dr["STOKKODU"]?.ToString(), dr["STOKADI"]?.ToString());
                        using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firma}", conn))
                        using (var dr = cmd.ExecuteReader())
                            while (dr.Read())
                                musteriMap[Convert.ToInt32(dr["LOGICALREF"])] =
                                    new KeyValuePair<string, string>(dr["KODU"]?.ToString(), dr["UNVAN"]?.ToString());
                    }

                    // Sipariş no masterdaki FisNo'dan alınır.
                    var siparisNoMap = db.Set<IXVONOR.Core.Entities.IxvonorSiparisMaster>().AsEnumerable()
                        .ToDictionary(m => m.LogicalRef, m => m.FisNo);

                    // İş emri tipi: 1 = siparişe bağlı · 3 = LOGO Market Sipariş ile üretim.
                    // Filtre: Tümü → 1,3 · Siparişe Bağlı → 1 · LOGO Market Sipariş → 3.
                    var izinliTipler = new HashSet<int> { (int)IXVONOR.Core.Enums.IsEmriTipi.SipariseBagli, (int)IXVONOR.Core.Enums.IsEmriTipi.LOGOMarketSiparis };
                    // The filter strings must match the TipFiltreleri entries exactly; any other
                    // value keeps both allowed types.
                    if (SeciliTipFiltre == "Siparişe Bağlı") izinliTipler = new HashSet<int> { (int)IXVONOR.Core.Enums.IsEmriTipi.SipariseBagli };
                    else if (SeciliTipFiltre == "LOGO Market Sipariş") izinliTipler = new HashSet<int> { (int)IXVONOR.Core.Enums.IsEmriTipi.LOGOMarketSiparis };
                    // Types other than SipariseBagli and LOGOMarketSiparis are always dropped
                    // here, even under "Tümü".
                    emirler = emirler.Where(ie => izinliTipler.Contains(ie.IsEmriTipi)).ToList();

                    // Emirlerin üretilmiş miktarları (kalan kapasite için).
                    var uretilen = UretilenMiktarTablosu.Yukle(cs);

                    // Each order is joined in memory with the stock, customer and order-number
                    // lookups.
                    foreach (var ie in emirler)
                    {
                        // A missing stock yields a default pair with null key and value, which
                        // become "" below.
                        stokMap.TryGetValue(ie.StokId, out var stok);
                        var musteriAdi = "";
                        // A customer id of 0 is treated as no customer, and the name stays "".
                        if (ie.MusteriId != 0 && musteriMap.TryGetValue(ie.MusteriId, out var mus)) musteriAdi = mus.Value ?? "";
                        var siparisNo = "";
                        // On a miss, TryGetValue sets siparisNo to null, which is why the DTO uses
                        // ?? "".
                        siparisNoMap.TryGetValue(ie.SiparisId, out siparisNo);
                        var dto = new AktarIsEmriDto
                        {
                            IsEmriId = ie.LogicalRef,
                            IsEmriNo = ie.IsEmriNo,
                            SiparisId = ie.SiparisId,
                            SiparisDetayId = ie.SiparisDetayId,
                            IsEmriTipi = ie.IsEmriTipi,
                            MusteriId = ie.MusteriId,
                            StokId = ie.StokId,
                            StokKodu = stok.Key ?? "",
                            StokAdi = stok.Value ?? "",
                            MusteriAdi = musteriAdi,
                            SiparisNo = siparisNo ?? "",
                            PartiNo = ie.PartiNo ?? "",
                            Miktar = ie.Miktar,
                            UretilenMiktar = uretilen.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                            BirimKodu = ie.BirimKodu
                        };
                        // Yalnızca kalan kapasitesi olan emirler listelenir.
                        if (dto.KalanMiktar > 0) list.Add(dto);
                    }
                }
                // The list is rebuilt in place. The previously selected order object stays in
                // SeciliIsEmri until the user picks another.
                IsEmirleri.Clear();
                foreach (var i in list) IsEmirleri.Add(i);
            }
            catch (Exception ex)
            {
                StatusMessage = "İş emri listeleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs these steps in order: selection checks, stock-code match, confirmation, a fresh
        /// read of the database flags, then the update. Every failing check returns before anything
        /// is written.
        /// </summary>
        private void Aktar()
        {
            try
            {
                var emir = SeciliIsEmri;
                if (emir == null)
                {
                    BilgiMesajWindow.Goster("İş Emri Seçilmedi", "Lütfen aşağıdan aktarılacak iş emri (sipariş satırı) seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }
                // Checked labels come from the full set, so labels hidden by the number filter are
                // included.
                var secilen = _tumEtiketler.Where(e => e.IsSelected).ToList();
                if (secilen.Count == 0)
                {
                    BilgiMesajWindow.Goster("Etiket Seçilmedi", "Lütfen yukarıdan aktarılacak etiketleri (✓) işaretleyin.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                // ── GÜVENLİK: stok uyuşmazlığı — seçilen etiketlerin HEPSİ iş emrinin
                // kendi stok koduyla aynı olmalı. ASLA sessizce yalnızca uygun olanlarla
                // işlem yapılmaz; tüm aktarım durdurulur ve kullanıcı bilgilendirilir.
                var hedefStok = (emir.StokKodu ?? "").Trim();
                // Stock codes are compared trimmed and case-insensitively. If the order has an
                // empty stock code, only labels with an empty stock code match.
                var uyusmayan = secilen
                    .Where(e => !string.Equals((e.StokKodu ?? "").Trim(), hedefStok, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // A single mismatching label stops the whole transfer; no partial update is made.
                if (uyusmayan.Count > 0)
                {
                    // At most five distinct mismatching codes are shown, to keep the dialog short.
                    var farkliStoklar = string.Join(", ", uyusmayan.Select(e => e.StokKodu).Distinct().Take(5));
                    BilgiMesajWindow.Goster("Stok Kodu Uyuşmuyor",
                        $"İşaretli etiketlerden {uyusmayan.Count} tanesinin stok kodu, seçilen iş emrinin stok kodu ile AYNI DEĞİL.\n\n" +
                        $"İş emri stok: {hedefStok}\n" +
                        $"Farklı stok(lar): {farkliStoklar}\n\n" +
                        $"İşlem yapılmadı. Lütfen yalnızca aynı stok koduna sahip etiketleri işaretleyin.",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                var tamamen_aktarilabilir = secilen;

                // Etiketler holds a subset of the same objects, so the difference gives the hidden
                // checked count. For example, 7 checked in total with 4 visible gives 3 hidden.
                var gorunenSecili = Etiketler.Count(e => e.IsSelected);
                var gizliSecili = tamamen_aktarilabilir.Count - gorunenSecili;
                var gizliNot = gizliSecili > 0
                    ? $"\n\n(Bunlardan {gizliSecili} tanesi 'Etiket No' filtresi nedeniyle listede görünmüyor.)"
                    : "";
                var onayMetni = $"İş Emri: {emir.IsEmriNo}  ({emir.IsEmriTipiAdi})\nStok: {hedefStok}\n\n" +
                    $"{tamamen_aktarilabilir.Count} etiket bu iş emrine ÜRETİLMİŞ olarak aktarılacak.{gizliNot}";
                // Cancelling the confirmation returns with nothing changed.
                if (!OnayMesajWindow.Onayla("Etiketleri Siparişe Aktar", onayMetni, "EVET, AKTAR"))
                    return;

                // LOGOMarketSiparis orders give MarketUretim; every other order type gives Uretim.
                var evrakTipi = emir.IsEmriTipi == (int)IXVONOR.Core.Enums.IsEmriTipi.LOGOMarketSiparis
                    ? IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.MarketUretim
                    : IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.Uretim;
                // The type name text is written to EvrakTipiAdi together with the enum value.
                var evrakTipiAdi = evrakTipi == IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.MarketUretim
                    ? "MarketUretim" : "Uretim";

                var aktarilan = 0;
                using (var db = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    // Rows are loaded by LogicalRef, so a label row no longer in the table is
                    // simply absent. aktarilan then counts only the rows actually found.
                    var ids = tamamen_aktarilabilir.Select(e => e.LogicalRef).ToList();
                    var hareketler = db.Set<IXVONOR.Core.Entities.IxvonorHareketler>()
                        .Where(h => ids.Contains(h.LogicalRef)).ToList();

                    // Liste ekranda dururken durum değişmiş olabilir; bayraklar
                    // DB'den taze olarak yeniden kontrol edilir.
                    var bloke = hareketler.Where(h => h.Aktarildi || h.Kilitli || h.Satisildi || h.Silindimi).ToList();
                    // Any row that is now transferred, locked, sold or deleted aborts the whole
                    // transfer before any field is changed.
                    if (bloke.Count > 0)
                    {
                        // Only the first five blocked labels are listed. For example, 8 blocked
                        // rows show five lines plus "3 more".
                        var blokeOzet = string.Join("\n", bloke.Take(5).Select(h => $"  • {h.EtiketNumarasi} — {BlokeSebebi(h)}"));
                        var fazla = bloke.Count > 5 ? $"\n  … ve {bloke.Count - 5} etiket daha" : "";
                        BilgiMesajWindow.Goster("Aktarılamaz Etiket Var", $"İşaretli etiketlerden {bloke.Count} tanesi aktarılamaz:\n\n{blokeOzet}{fazla}\n\n" +
                            $"İşlem YAPILMADI. Bu etiketlerin işaretini kaldırıp tekrar deneyin.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }

                    // Each row takes over the order's work-order, order, order-line and customer
                    // references and the new document type. Zero ids are stored as null.
                    foreach (var h in hareketler)
                    {
                        h.IsEmriId = emir.IsEmriId;
                        h.IsEmriNo = emir.IsEmriNo;
                        h.SiparisMasterId = emir.SiparisId != 0 ? emir.SiparisId : null;
                        h.SiparisDetayId = emir.SiparisDetayId != 0 ? emir.SiparisDetayId : null;
                        h.MusteriId = emir.MusteriId != 0 ? emir.MusteriId : null;
                        h.SiparisNo = emir.SiparisNo;
                        h.EvrakTipi = evrakTipi;
                        h.EvrakTipiAdi = evrakTipiAdi;
                        // The update time is local machine time, and the updating user is null
                        // when no user is in the session.
                        h.GuncellemeZamani = DateTime.Now;
                        h.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef;
                        aktarilan++;
                    }
                    // One SaveChanges call sends all row updates together after every check has
                    // passed.
                    db.SaveChanges();
                }

                // The log entry is written only after the save succeeds, with the order id as the
                // record reference.
                Services.LogServisi.Aksiyon(
                    "EtiketleriSipariseAktar", "Aktar",
                    "IXVONOR_HAREKETLER", null, emir.IsEmriId,
                    $"{aktarilan} etiket, iş emri {emir.IsEmriNo} ({evrakTipiAdi}) üretimine aktarıldı. Stok {hedefStok}.");

                StatusMessage = $"{aktarilan} etiket başarıyla iş emrine ({emir.IsEmriNo}) aktarıldı.";
                // Reloading rebuilds both lists from the database, so they show the labels' new
                // state and the orders' recomputed produced quantities.
                LoadEtiketler();
                LoadIsEmirleri();
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, the update or the save ends in a warning dialog.
                BilgiMesajWindow.Goster("Hata", "Aktarım sırasında hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Closes the first open window of this view's type; exceptions are ignored.
        /// </summary>
        private void Kapat()
        {
            try
            {
                var w = System.Windows.Application.Current.Windows.OfType<EtiketleriSipariseAktarWindow>().FirstOrDefault();
                w?.Close();
            }
            catch (Exception) { }
        }

        /// <summary>Etiketin aktarılamama sebebi.</summary>
        internal static string BlokeSebebi(IXVONOR.Core.Entities.IxvonorHareketler h)
        {
            // The order of checks decides the reason when several flags are set. A row that is
            // both transferred and locked reports "Logo'ya aktarılmış". The last branch covers the
            // sold flag because Aktar only calls this for rows that have at least one flag.
            if (h.Silindimi) return "silinmiş";
            if (h.Aktarildi) return "Logo'ya aktarılmış";
            if (h.Kilitli) return "araç yüklemede kilitli";
            return "satılmış/sevk edilmiş";
        }
    }
}
