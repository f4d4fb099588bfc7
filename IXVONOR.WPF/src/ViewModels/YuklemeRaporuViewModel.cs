/*
 * Builds a report of work orders that are active, shipment-approved and loading-completed, with
 * record times inside a date range and optionally narrowed by season and customer. ListeleAsync
 * reads the filters on the UI thread, then on a worker thread queries the orders through the EF
 * context. It bulk-loads lookups for stock, customer, sales order, logistics firm, plate and
 * driver, plus pallet and weight sums per work order, and joins everything in memory into report
 * rows. LoadAsync fills seasons and customers before the first listing, and picking a season lists
 * again. Customer search text filters a cached full list, and a guard flag stops the selection and
 * the search text from re-filtering each other. Both exports turn the current rows into object
 * arrays that follow the header order.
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
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Tamamlanmış Yüklemeler Raporu — yüklemesi tamamlanmış ve sevkiyatı onaylanmış
    /// İŞ EMİRLERİ: planlanan ↔ üretilen.
    /// Satır = iş emri. Palet/net/brüt bilgisi varsa (evrak tipi 9, GIRISCIKISTIPI='C') eklenir.
    /// </summary>
    public class YuklemeRaporuViewModel : BaseViewModel
    {
        private const int AracYuklemeTipi = (int)NorveliaVeLogoEvrakTipi.AracYerlestirme1;
        /// <summary>
        /// While true, FiltreleMusteri returns at once, so code can write MusteriArama without the
        /// customer list being filtered again.
        /// </summary>
        private bool _isFilteringMusteri = false;
        /// <summary>
        /// Sixteen column headers shared by the Excel and PDF exports; their order must match the
        /// arrays built by ExportSatirlari.
        /// </summary>
        private static readonly string[] _basliklar =
            {"İş Emri No", "Sevk Tarihi", "Müşteri Kodu", "Müşteri", "Stok Kodu", "Stok Adı",
             "Sipariş No", "Parti", "Planlanan", "Üretilen", "Palet", "Toplam Net", "Toplam Brüt",
             "Lojistik Firma", "Plaka", "Şoför"};
        /// <summary>
        /// Per-column numeric flags for the PDF, aligned by index with _basliklar: indexes 8 to 12
        /// (Planlanan through Toplam Brüt) are true.
        /// </summary>
        private static readonly bool[] _sayisal =
            { false, false, false, false, false, false, false, false,
              true, true, true, true, true, false, false, false };

        // Filtreler
        private DateTime _tarihBaslangic = DateTime.Today.AddMonths(-1);
        private DateTime _tarihBitis = DateTime.Today;
        private MusteriDisplayItem _seciliMusteri;
        private string _musteriArama;
        /// <summary>
        /// Full customer list from the last load. FiltreleMusteri always filters from this list and
        /// never from MusteriList, so clearing the search brings every customer back.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriList = new List<MusteriDisplayItem>();
        /// <summary>
        /// Raised while Sezonlar is refilled, so a SeciliSezon change during the refill does not
        /// start a listing.
        /// </summary>
        private bool _sezonlarYukleniyor = false;
        private SezonDisplayItem _seciliSezon;

        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged(nameof(TarihBaslangic)); } }
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged(nameof(TarihBitis)); } }
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; } = new ObservableCollection<MusteriDisplayItem>();

        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // When a customer is picked, the search box shows its display text with the guard
                // raised, so the dropdown is not narrowed to that one customer. A null selection
                // leaves the search text as it is.
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    MusteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
            }
        }

        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                // An unchanged value returns early and skips both the notification and the
                // re-filter.
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged(nameof(MusteriArama));
                // Every other text change re-filters MusteriList from the cached full list.
                FiltreleMusteri();
            }
        }

        public ObservableCollection<SezonDisplayItem> Sezonlar { get; set; } = new ObservableCollection<SezonDisplayItem>();
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                // Reselecting the same season does nothing, so it never lists again.
                if (_seciliSezon == value) return;
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // The new season is still stored when the listing is skipped, and the next listing
                // uses it.
                if (_sezonlarYukleniyor || Yukleniyor) return;
                // Sezon değişince otomatik listele
                ListeleAsync();
            }
        }

        public ObservableCollection<YuklemeRaporSatiri> Satirlar { get; set; } = new ObservableCollection<YuklemeRaporSatiri>();

        private int _toplamKayit;
        public int ToplamKayit { get => _toplamKayit; set { _toplamKayit = value; OnPropertyChanged(nameof(ToplamKayit)); } }
        /// <summary>
        /// These totals are summed over the current rows on each read. They have no setter, so
        /// ListeleAsync raises their notifications after it refills Satirlar.
        /// </summary>
        public int ToplamPalet => Satirlar.Sum(s => s.PaletSayisi);
        public double ToplamNet => Satirlar.Sum(s => s.ToplamNet);
        public double ToplamBrut => Satirlar.Sum(s => s.ToplamBrut);

        private string _statusMessage = "Hazır";
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); } }
        private bool _yukleniyor;
        public bool Yukleniyor { get => _yukleniyor; set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); } }

        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand ExportPdfCommand { get; }
        /// <summary>Satırdaki "Form" butonu: iş emrinin Loading Form'unu (araç yükleme) açar.</summary>
        public ICommand LoadingFormCommand { get; }
        public ICommand SezonSecCommand { get; }

        public YuklemeRaporuViewModel()
        {
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            ExportPdfCommand = new RelayCommand(ExportPdf);
            // The command parameter is the row whose Form button was clicked; a null parameter is
            // ignored inside the method.
            LoadingFormCommand = new RelayCommand<YuklemeRaporSatiri>(async s => await LoadingFormGosterAsync(s));
        }

        /// <summary>
        /// Loads the loading form data for the row's work order on a worker thread, then opens the
        /// window after the await. An empty result shows a warning instead, and any exception
        /// becomes an error message.
        /// </summary>
        private async Task LoadingFormGosterAsync(YuklemeRaporSatiri satir)
        {
            if (satir == null) return;
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                // When the session has no firm number, the same default is used here as in
                // LoadMusteriList and ListeleAsync.
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                int isEmriId = satir.IsEmriId;

                var data = await Task.Run(() => Helpers.LoadingFormVeri.AlByIsEmri(connStr, firmaNo, isEmriId));
                if (data == null || data.Satirlar.Count == 0)
                {
                    Views.BilgiMesajWindow.Goster("Yükleme Yok", "Bu iş emri için Loading Form satırı bulunamadı.",
                        Views.BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }
                new Views.LoadingFormWindow(data).Show();
            }
            catch (Exception ex)
            {
                Views.BilgiMesajWindow.Goster("Hata", "Loading Form açılamadı: " + ex.Message,
                    Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Seasons and customers load synchronously first, so the filters are filled before the
        /// first listing runs.
        /// </summary>
        public override async Task LoadAsync()
        {
            LoadSezonlar();
            LoadMusteriList();
            await ListeleAsync();
        }

        /// <summary>
        /// Loads active, visible seasons ordered by code. The first ToList runs the query, and the
        /// projection to display items happens in memory. A failure is swallowed, but the flag is
        /// reset so later season changes still start a listing.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;
                List<SezonDisplayItem> sezonlar;
                using (var context = new IxvonorDbContext(connStr))
                {
                    sezonlar = context.Set<IxvonorSezonlar>()
                        .Where(s => s.Aktif && s.Gorunsun).OrderBy(s => s.Kodu).ToList()
                        .Select(s => new SezonDisplayItem { LogicalRef = s.LogicalRef, DisplayText = s.Kodu, IsSelected = false })
                        .ToList();
                }
                _sezonlarYukleniyor = true;
                Sezonlar.Clear();
                foreach (var sezon in sezonlar) Sezonlar.Add(sezon);
                _sezonlarYukleniyor = false;
            }
            catch (Exception) { _sezonlarYukleniyor = false; }
        }

        /// <summary>
        /// Gives radio-button behaviour: only the given season is marked as selected. Assigning
        /// SeciliSezon then starts a listing through its setter.
        /// </summary>
        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;
            foreach (var s in Sezonlar) s.IsSelected = false;
            sezon.IsSelected = true;
            SeciliSezon = sezon;
        }

        /// <summary>
        /// Clears the selection and the search text with the guard raised, so neither setter
        /// filters during the reset. It then filters once with empty text, which restores the full
        /// customer list.
        /// </summary>
        private void MusteriTemizle()
        {
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            MusteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri();
        }

        /// <summary>
        /// Resets the dates to the last month and clears the customer filter. The season stays as
        /// it is, and no new listing is started.
        /// </summary>
        private void FiltreleriTemizle()
        {
            TarihBaslangic = DateTime.Today.AddMonths(-1);
            TarihBitis = DateTime.Today;
            MusteriTemizle();
        }

        /// <summary>
        /// Reads customers from a view whose name includes the firm number. On any error the method
        /// returns quietly and leaves the lists unchanged.
        /// </summary>
        private void LoadMusteriList()
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var list = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    var sql = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN";
                    using (var cmd = new SqlCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            list.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                    }
                }
                // Swaps in the new cache before rebuilding the visible list, so later filtering
                // sees the fresh data.
                _allMusteriList = list;
                MusteriList.Clear();
                foreach (var m in list) MusteriList.Add(m);
            }
            catch (Exception) { /* sessiz */ }
        }

        /// <summary>
        /// Does a trimmed, lower-case substring match on either the code or the title. For example,
        /// "ab" matches the code "XAB01". Empty or blank text shows every customer.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteriList == null) return;
            var arama = MusteriArama?.Trim().ToLower();
            IEnumerable<MusteriDisplayItem> filtered;
            if (!string.IsNullOrWhiteSpace(arama))
                filtered = _allMusteriList.Where(m =>
                    (m.Kodu ?? "").ToLower().Contains(arama) ||
                    (m.Unvan ?? "").ToLower().Contains(arama));
            else
                filtered = _allMusteriList;
            MusteriList.Clear();
            foreach (var m in filtered) MusteriList.Add(m);
        }

        private async Task ListeleAsync()
        {
            // Guards against re-entry: a call made while a listing runs returns at once, because
            // Yukleniyor is reset only in finally.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "Yükleme raporu hazırlanıyor...";
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                DateTime bas = TarihBaslangic.Date;
                // Makes the end date inclusive. An end date of day D becomes D at
                // 23:59:59.9999999, so records from the whole last day are included.
                DateTime bit = TarihBitis.Date.AddDays(1).AddTicks(-1);   // inclusive
                int? sezonRef = SeciliSezon?.LogicalRef;
                // A null season turns the season condition off. Otherwise the plain int id is
                // compared with SezonId, and the 0 fallback is never used for matching.
                int sezonIdFiltre = sezonRef ?? 0;
                // A null or 0 customer id means all customers, which is checked before the extra
                // Where is added.
                int? seciliMusteriId = _seciliMusteri?.LogicalRef;

                var data = await Task.Run(() =>
                {
                    var liste = new List<YuklemeRaporSatiri>();
                    using (var context = new IxvonorDbContext(connStr))
                    {
                        // ---- 1) Tamamlanmış yüklemeler (satırlar) ----
                        var q = context.Set<IxvonorIsEmri>()
                            .Where(x => x.Aktif && x.SevkiyatOnay && x.YuklemeTamamlandimi &&
                                        x.KayitZamani >= bas && x.KayitZamani <= bit &&
                                        (sezonRef == null || x.SezonId == sezonIdFiltre));
                        if (seciliMusteriId.HasValue && seciliMusteriId.Value != 0)
                            q = q.Where(x => x.MusteriId == seciliMusteriId.Value);
                        // Newest first by record time; this order carries through to the rows and
                        // the exports.
                        var isEmirleri = q.OrderByDescending(x => x.KayitZamani).ToList();

                        // ---- 2) Ana tablo erişimlerini TOPLU cache'le ----
                        var stokMap = new Dictionary<int, KeyValuePair<string, string>>();
                        // Both lookups are keyed by LOGICALREF through the indexer, so a duplicate
                        // key overwrites the earlier entry instead of throwing.
                        var musteriMap = new Dictionary<int, KeyValuePair<string, string>>();
                        // One connection serves both lookups, because each reader is disposed
                        // before the next command runs.
                        using (var conn = new SqlConnection(connStr))
                        {
                            conn.Open();
                            using (var cmd = new SqlCommand(
                                $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", conn))
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read())
                                    stokMap[Convert.ToInt32(rd["LOGICALREF"])] =
                                        new KeyValuePair<string, string>(rd["STOKKODU"]?.ToString(), rd["STOKADI"]?.ToString());
                            using (var cmd = new SqlCommand(
                                $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", conn))
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read())
                                    musteriMap[Convert.ToInt32(rd["LOGICALREF"])] =
                                        new KeyValuePair<string, string>(rd["KODU"]?.ToString(), rd["UNVAN"]?.ToString());
                        }
                        // Sipariş/lojistik/plaka/şoför tabloları — tek seferde yükle
                        var siparisMap = context.Set<IxvonorSiparisMaster>().ToList()
                            .ToDictionary(m => m.LogicalRef, m => m.FisNo);
                        // These maps load whole tables whatever the filter is. ToDictionary throws
                        // on a duplicate LogicalRef, which ends the listing and puts the error in
                        // StatusMessage.
                        var lojistikMap = context.Set<IxvonorLojistikFirmasi>().ToList()
                            .ToDictionary(x => x.LogicalRef, x => x.Unvan);
                        var plakaMap = context.Set<IxvonorPlakalar>().ToList()
                            .ToDictionary(x => x.LogicalRef, x => x.Kodu);
                        var soforMap = context.Set<IxvonorSoforler>().ToList()
                            .ToDictionary(x => x.LogicalRef, x => x.AdSoyad);

                        // ---- 3) Lojistik (palet/net/brüt) + fiili miktar TOPLU ----
                        var uretilen = Helpers.UretilenMiktarTablosu.Yukle(connStr);
                        // Per work order: the number of matching movement rows as the pallet
                        // count, plus the summed net and gross weights.
                        var paletMap = new Dictionary<int, (int Palet, double Net, double Brut)>();
                        using (var conn = new SqlConnection(connStr))
                        {
                            conn.Open();
                            // Counts only undeleted exit rows of the loading type that carry a
                            // work order. For example, three rows with net 100, NULL and 50 give
                            // Palet 3 and Net 150.
                            string sql = @"SELECT ISEMRIID, COUNT(*) AS PALET, SUM(ISNULL(NETAGIRLIK,0)) AS NET, SUM(ISNULL(BRUTAGIRLIK,0)) AS BRUT
                                            FROM IXVONOR_HAREKETLER
                                            WHERE EVRAKTIPI = @tip AND GIRISCIKISTIPI = 'C' AND ISNULL(SILINIDIMI,0) = 0 AND ISEMRIID IS NOT NULL
                                            GROUP BY ISEMRIID";
                            using (var cmd = new SqlCommand(sql, conn))
                            {
                                cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                                using (var reader = cmd.ExecuteReader())
                                    while (reader.Read())
                                        paletMap[Convert.ToInt32(reader["ISEMRIID"])] =
                                            (Convert.ToInt32(reader["PALET"]),
                                             reader["NET"] != DBNull.Value ? Convert.ToDouble(reader["NET"]) : 0,
                                             reader["BRUT"] != DBNull.Value ? Convert.ToDouble(reader["BRUT"]) : 0);
                            }
                        }

                        foreach (var ie in isEmirleri)
                        {
                            // A missing stock leaves a default pair whose key and value are null,
                            // and they become empty strings below.
                            stokMap.TryGetValue(ie.StokId, out var stok);
                            string musteriKodu = "", musteriAdi = "";
                            // A customer id of 0, or one not in the view, leaves the code and name
                            // empty.
                            if (ie.MusteriId != 0 && musteriMap.TryGetValue(ie.MusteriId, out var musteri))
                            { musteriKodu = musteri.Key ?? ""; musteriAdi = musteri.Value ?? ""; }
                            siparisMap.TryGetValue(ie.SiparisId, out var siparisNoStr);

                            // A work order with no loading rows gets the default tuple, so its
                            // pallet count and weights are all 0.
                            paletMap.TryGetValue(ie.LogicalRef, out var pn);
                            liste.Add(new YuklemeRaporSatiri
                            {
                                IsEmriId = ie.LogicalRef,
                                IsEmriNo = ie.IsEmriNo,
                                Tarih = ie.KayitZamani,
                                SevkTarihi = ie.SevkTarihi,
                                MusteriKodu = musteriKodu,
                                MusteriAdi = musteriAdi,
                                StokKodu = stok.Key ?? "",
                                StokAdi = stok.Value ?? "",
                                SiparisNo = ie.SiparisId == 0 ? "Serbest" : (siparisNoStr ?? ""),
                                Parti = ie.PartiNo,
                                Planlanan = ie.Miktar,
                                Uretilen = uretilen.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                                PaletSayisi = pn.Palet,
                                ToplamNet = pn.Net,
                                ToplamBrut = pn.Brut,
                                LojistikFirma = ie.LojistikFirmaId.HasValue && lojistikMap.TryGetValue(ie.LojistikFirmaId.Value, out var l) ? l : "",
                                Plaka = ie.PlakaId.HasValue && plakaMap.TryGetValue(ie.PlakaId.Value, out var p) ? p : "",
                                Sofor = ie.SoforId.HasValue && soforMap.TryGetValue(ie.SoforId.Value, out var sof) ? sof : ""
                            });
                        }
                    }
                    return liste;
                });

                // Runs back on the caller's context after the await, so the bound collection is
                // refilled there.
                Satirlar.Clear();
                foreach (var s in data) Satirlar.Add(s);
                ToplamKayit = data.Count;
                // Notifies the computed totals only after every row is added, so they are read
                // once over the full set.
                OnPropertyChanged(nameof(ToplamPalet));
                OnPropertyChanged(nameof(ToplamNet));
                OnPropertyChanged(nameof(ToplamBrut));
                StatusMessage = $"{data.Count} tamamlanmış yükleme listelendi.";
            }
            catch (Exception ex)
            {
                // On failure the earlier rows stay on screen and only the status shows the error.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally { Yukleniyor = false; }
        }

        // ---- Export ----
        private List<object[]> ExportSatirlari() => Satirlar.Select(s => new object[]
        {
            s.IsEmriNo,
            s.SevkTarihi?.ToString("dd.MM.yyyy HH:mm"),
            s.MusteriKodu,
            s.MusteriAdi,
            s.StokKodu,
            s.StokAdi,
            s.SiparisNo,
            s.Parti,
            s.Planlanan,
            s.Uretilen,
            s.PaletSayisi,
            s.ToplamNet,
            s.ToplamBrut,
            s.LojistikFirma,
            s.Plaka,
            s.Sofor
        }).ToList();

        /// <summary>
        /// Refuses an empty report. ExportSatirlari gives one array per row in header order, with
        /// the shipment date as "dd.MM.yyyy HH:mm" or null when missing. If the exporter returns
        /// null, the status message is left unchanged.
        /// </summary>
        private void ExportExcel()
        {
            try
            {
                if (Satirlar.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                var dosya = RaporExporter.ExcelDialogKaydet("YuklemeRaporu", _basliklar, ExportSatirlari());
                if (dosya != null) StatusMessage = "Excel'e aktarıldı: " + dosya;
            }
            catch (Exception ex) { StatusMessage = "Excel export hatası: " + ex.Message; }
        }

        /// <summary>
        /// Same as the Excel export, but also passes a title and the numeric-column flags from
        /// _sayisal.
        /// </summary>
        private void ExportPdf()
        {
            try
            {
                if (Satirlar.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                var dosya = RaporExporter.PdfDialogKaydet("YuklemeRaporu", "YÜKLEME RAPORU",
                    _basliklar, ExportSatirlari(), sayisalMi: _sayisal);
                if (dosya != null) StatusMessage = "PDF'e aktarıldı: " + dosya;
            }
            catch (Exception ex) { StatusMessage = "PDF export hatası: " + ex.Message; }
        }
    }
}
