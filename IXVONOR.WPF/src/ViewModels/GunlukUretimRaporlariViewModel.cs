/*
 * Builds a daily production report of active work orders recorded in a chosen date range,
 * optionally narrowed to one customer and one work-order type. LoadAsync fills the customer picker
 * from the firm's customer view and then runs ListeleAsync. ListeleAsync reads work orders through
 * the EF context on a background task and joins them in memory with stock, customer and
 * order-number lookups and a produced-quantity table. The results become GunlukUretimSatiri rows,
 * which derive the remaining quantity, percentage and status. The Excel and PDF exports write
 * those rows using the fixed header and numeric-column arrays.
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
    /// Günlük Üretim Raporu.
    /// Sipariş/Serbest/LOGO iş emirlerini listeler + üretilen miktar
    /// + tamamlanma durumu + müşteri bilgisi.
    /// </summary>
    public class GunlukUretimRaporlariViewModel : BaseViewModel
    {
        /// <summary>
        /// Defaults to yesterday, so with TarihBitis the initial range covers yesterday and today;
        /// FiltreleriTemizle restores the same pair.
        /// </summary>
        private DateTime _tarihBaslangic = DateTime.Today.AddDays(-1);
        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged(nameof(TarihBaslangic)); } }

        private DateTime _tarihBitis = DateTime.Today;
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged(nameof(TarihBitis)); } }

        /// <summary>
        /// The first entry has a null Deger, which ListeleAsync reads as "no type filter"; the
        /// others map one-to-one onto IsEmriTipi members.
        /// </summary>
        public ObservableCollection<IsEmriTipiFiltreItem> IsEmriTipiList { get; set; } = new()
        {
            new IsEmriTipiFiltreItem { Deger = null, DisplayText = "(Tümü)" },
            new IsEmriTipiFiltreItem { Deger = IsEmriTipi.SipariseBagli, DisplayText = "Siparişe Bağlı" },
            new IsEmriTipiFiltreItem { Deger = IsEmriTipi.Serbest, DisplayText = "Serbest" },
            new IsEmriTipiFiltreItem { Deger = IsEmriTipi.LOGOMarketSiparis, DisplayText = "LOGO Market Sipariş" },
            new IsEmriTipiFiltreItem { Deger = IsEmriTipi.LOGOHalSiparis, DisplayText = "LOGO Hal Sipariş" }
        };

        private IsEmriTipiFiltreItem _seciliIsEmriTipi;
        public IsEmriTipiFiltreItem SeciliIsEmriTipi { get => _seciliIsEmriTipi; set { _seciliIsEmriTipi = value; OnPropertyChanged(nameof(SeciliIsEmriTipi)); } }

        /// <summary>
        /// Re-entrancy guard: while true, FiltreleMusteri returns at once, so programmatic changes
        /// to MusteriArama do not re-filter the customer list.
        /// </summary>
        private bool _isFilteringMusteri;
        private MusteriDisplayItem _seciliMusteri;
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // Picking a customer copies its display text into the search box under the guard.
                // The list therefore keeps showing the current matches instead of shrinking to the
                // typed text.
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    MusteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
            }
        }

        /// <summary>
        /// Full unfiltered customer list that FiltreleMusteri filters from; MusteriList only ever
        /// holds a filtered copy of it.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriList = new();
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; } = new();

        private string _musteriArama;
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                // Skipping an unchanged value avoids a redundant notification and re-filter when
                // the binding writes the same text back.
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged(nameof(MusteriArama));
                FiltreleMusteri();
            }
        }

        private int _toplamKayit;
        public int ToplamKayit { get => _toplamKayit; set { _toplamKayit = value; OnPropertyChanged(nameof(ToplamKayit)); } }

        public ObservableCollection<GunlukUretimSatiri> Satirlar { get; set; } = new();

        private string _statusMessage = "Hazır";
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); } }

        private bool _yukleniyor;
        public bool Yukleniyor { get => _yukleniyor; set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); } }

        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand ExportPdfCommand { get; }

        public GunlukUretimRaporlariViewModel()
        {
            // The async lambda is not awaited by the command, so exceptions escaping ListeleAsync
            // would be lost; ListeleAsync catches its own and reports them through StatusMessage.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            ExportPdfCommand = new RelayCommand(ExportPdf);

            // Sets the backing field directly, so no change notification fires during
            // construction; the default is "(Tümü)".
            _seciliIsEmriTipi = IsEmriTipiList.FirstOrDefault();
        }

        /// <summary>
        /// _basliklar and _sayisal are parallel 14-entry arrays, and ExportSatirlari must produce
        /// values in the same order. Columns 7 to 10 (Planlanan, Üretilen, Kalan, Tamamlanma %) are
        /// flagged numeric for the PDF.
        /// </summary>
        private static readonly string[] _basliklar = { "İş Emri No", "Tarih", "Müşteri Kodu", "Müşteri", "Stok Kodu", "Stok Adı", "Planlanan", "Üretilen", "Kalan", "Tamamlanma %", "Durum", "Birim", "Sipariş No", "Tipi" };
        private static readonly bool[] _sayisal = { false, false, false, false, false, false, true, true, true, true, false, false, false, false };

        private List<object[]> ExportSatirlari()
        {
            // The date is turned into text and the percentage is rounded to one decimal here, so a
            // Yuzde of 66.666… is exported as 66.7.
            return Satirlar.Select(s => new object[] {
                s.IsEmriNo, s.Tarih?.ToString("dd.MM.yyyy HH:mm"), s.MusteriKodu, s.MusteriAdi,
                s.StokKodu, s.StokAdi, s.Planlanan, s.Uretilen, s.Kalan, Math.Round(s.Yuzde, 1),
                s.Durum, s.Birim, s.SiparisNo, s.Tipi
            }).ToList();
        }

        private void ExportExcel()
        {
            try
            {
                // An empty grid is reported and no save dialog is opened; a null path from the
                // exporter leaves the status unchanged.
                if (Satirlar.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                var yol = RaporExporter.ExcelDialogKaydet("GunlukUretimRaporu", _basliklar, ExportSatirlari());
                if (yol != null) StatusMessage = "Excel'e aktarıldı: " + yol;
            }
            catch (Exception ex) { StatusMessage = "Excel export hatası: " + ex.Message; }
        }

        private void ExportPdf()
        {
            try
            {
                if (Satirlar.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                var yol = RaporExporter.PdfDialogKaydet("GunlukUretimRaporu", "GÜNLÜK ÜRETİM RAPORU", _basliklar, ExportSatirlari(), _sayisal);
                if (yol != null) StatusMessage = "PDF'e aktarıldı: " + yol;
            }
            catch (Exception ex) { StatusMessage = "PDF export hatası: " + ex.Message; }
        }

        public override async Task LoadAsync()
        {
            // Customers are loaded synchronously on the calling thread before the first listing.
            LoadMusteriList();
            await ListeleAsync();
        }

        private void MusteriTemizle()
        {
            // Under the guard, setting MusteriArama to "" does not re-filter; the explicit
            // FiltreleMusteri call after the guard is lifted then restores the full list in one
            // pass.
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            MusteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri();
        }

        private void FiltreleriTemizle()
        {
            TarihBaslangic = DateTime.Today.AddDays(-1);
            TarihBitis = DateTime.Today;
            SeciliIsEmriTipi = IsEmriTipiList.FirstOrDefault();
            // MusteriTemizle also clears the selected customer, so the next listing has no
            // customer filter.
            MusteriTemizle();
        }

        private void LoadMusteriList()
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                // With no connection string the existing lists are kept as they are.
                if (string.IsNullOrWhiteSpace(connStr)) return;

                // 126 is the firm number used when no firm is selected; it becomes part of the
                // view name.
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var list = new List<MusteriDisplayItem>();

                using var conn = new SqlConnection(connStr);
                conn.Open();
                var sql = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN";
                using var cmd = new SqlCommand(sql, conn);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    list.Add(new MusteriDisplayItem
                    {
                        LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]),
                        Kodu = rdr["KODU"]?.ToString(),
                        Unvan = rdr["UNVAN"]?.ToString()
                    });
                }

                // Replacing the master list and repopulating MusteriList means a reload discards
                // any search that was active in the picker.
                _allMusteriList = list;
                MusteriList.Clear();
                foreach (var m in list) MusteriList.Add(m);
            }
            catch (Exception)
            {
                // Sessiz — boş liste kalsın
            }
        }

        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri) return;
            if (_allMusteriList == null) return;

            // Matching ignores case and accepts a substring of either the code or the title, with
            // null fields treated as empty. For example, "ab" matches a code of "AB01".
            var arama = MusteriArama?.Trim().ToLower();
            var filtered = string.IsNullOrWhiteSpace(arama)
                ? _allMusteriList
                : _allMusteriList.Where(m => (m.Kodu ?? "").ToLower().Contains(arama) || (m.Unvan ?? "").ToLower().Contains(arama));

            MusteriList.Clear();
            foreach (var m in filtered) MusteriList.Add(m);
        }

        private async Task ListeleAsync()
        {
            // Ignores a second request while one is running; the finally block always clears the
            // flag.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "İş emirleri yükleniyor...";

            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var bas = TarihBaslangic.Date;
                // Extends the end to the last tick of TarihBitis's day, so equal start and end
                // dates cover that whole day and the time of day in the pickers is ignored.
                var bit = TarihBitis.Date.AddDays(1).AddTicks(-1);

                // Filter values are copied here on the calling thread, so the background task
                // never reads view-model properties.
                var seciliMusteriId = _seciliMusteri?.LogicalRef;
                var seciliTip = _seciliIsEmriTipi?.Deger;

                var liste = await Task.Run(() =>
                {
                    var sonuc = new List<GunlukUretimSatiri>();

                    // Step 1: İş emirlerini EF'den çek
                    using var db = new IxvonorDbContext(connStr);
                    var q = db.Set<IxvonorIsEmri>().Where(x => x.Aktif && x.KayitZamani >= bas && x.KayitZamani <= bit);
                    // A customer reference of 0 is treated like no selection.
                    if (seciliMusteriId.HasValue && seciliMusteriId.Value != 0)
                        q = q.Where(x => x.MusteriId == seciliMusteriId.Value);
                    if (seciliTip.HasValue)
                    {
                        // The enum is compared as an int because the IsEmriTipi column is numeric.
                        var tipDeger = (int)seciliTip.Value;
                        q = q.Where(x => x.IsEmriTipi == tipDeger);
                    }
                    var isEmirleri = q.OrderByDescending(x => x.KayitZamani).ToList();

                    // Step 2: Stok + Müşteri bilgilerini VIEW'lardan ayrı çek
                    var stokCache = new Dictionary<int, (string Kod, string Ad)>();
                    // Both caches use indexer assignment, so a duplicated LOGICALREF keeps the
                    // last row read. In the order-number cache, ToDictionary throws on a duplicate
                    // LogicalRef, and the outer catch then shows the error.
                    var musCache = new Dictionary<int, (string Kod, string Unvan)>();
                    using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                    {
                        conn.Open();

                        // Stoklar
                        using (var cmd = new System.Data.SqlClient.SqlCommand($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                stokCache[Convert.ToInt32(rdr["LOGICALREF"])] = (rdr["STOKKODU"]?.ToString(), rdr["STOKADI"]?.ToString());

                        // Müşteriler
                        using (var cmd = new System.Data.SqlClient.SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                musCache[Convert.ToInt32(rdr["LOGICALREF"])] = (rdr["KODU"]?.ToString(), rdr["UNVAN"]?.ToString());
                    }

                    // Sipariş FisNo cache
                    var siparisCache = db.Set<IxvonorSiparisMaster>().ToList().ToDictionary(s => s.LogicalRef, s => s.FisNo);

                    // Üretilen miktar tablosu bir kez yükleniyor
                    var uretilenTablo = UretilenMiktarTablosu.Yukle(connStr);

                    // Each work order is joined in memory. A missing stock lookup leaves a default
                    // tuple with null fields, which appear as empty strings.
                    foreach (var ie in isEmirleri)
                    {
                        // Stok bilgileri
                        stokCache.TryGetValue(ie.StokId, out var stokIz);
                        
                        // Müşteri
                        var musteriKod = "";
                        var musteriAd = "";
                        // Customer columns are filled only for order-linked work orders, so free
                        // work orders show no customer even when a MusteriId is set.
                        if (ie.SiparisId != 0 && ie.MusteriId != 0 && musCache.TryGetValue(ie.MusteriId, out var mus))
                        {
                            musteriKod = mus.Kod ?? "";
                            musteriAd = mus.Unvan ?? "";
                        }

                        // Sipariş no
                        siparisCache.TryGetValue(ie.SiparisId, out var siparisNo);

                        // Uretilen comes from the table loaded once above, keyed by the work
                        // order, stock, order and order-line references.
                        sonuc.Add(new GunlukUretimSatiri
                        {
                            IsEmriNo = ie.IsEmriNo,
                            Tarih = ie.KayitZamani,
                            MusteriKodu = musteriKod,
                            MusteriAdi = musteriAd,
                            StokKodu = stokIz.Kod ?? "",
                            StokAdi = stokIz.Ad ?? "",
                            Planlanan = ie.Miktar,
                            Uretilen = uretilenTablo.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                            Birim = ie.BirimKodu,
                            SiparisNo = ie.SiparisId != 0 ? (siparisNo ?? "") : "Serbest",
                            Tipi = IsEmriTipiAdi(ie.IsEmriTipi),
                        });
                    }

                    return sonuc;
                });

                // Runs after the await, so the bound collection is changed on the calling context
                // and not inside Task.Run.
                Satirlar.Clear();
                foreach (var s in liste) Satirlar.Add(s);
                ToplamKayit = liste.Count;
                StatusMessage = $"{liste.Count} iş emri listelendi.";
            }
            catch (Exception ex)
            {
                // On failure the previous rows and ToplamKayit remain on screen.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                Yukleniyor = false;
            }
        }

        private static string IsEmriTipiAdi(int tip)
        {
            // Values outside the enum are shown with their number, so 7 would display as "7 -
            // Bilinmiyor".
            if (!Enum.IsDefined(typeof(IsEmriTipi), tip)) return $"{tip} - Bilinmiyor";
            switch ((IsEmriTipi)tip)
            {
                case IsEmriTipi.SipariseBagli: return "Siparişe Bağlı";
                case IsEmriTipi.Serbest: return "Serbest";
                case IsEmriTipi.LOGOMarketSiparis: return "LOGO Market Sipariş";
                case IsEmriTipi.LOGOHalSiparis: return "LOGO Hal Sipariş";
                default: return $"{tip} - Bilinmiyor";
            }
        }
    }

    public class IsEmriTipiFiltreItem
    {
        /// <summary>
        /// A null value means all types.
        /// </summary>
        public IsEmriTipi? Deger { get; set; }
        public string DisplayText { get; set; }
    }

    /// <summary>
    /// One report row. Only Planlanan and Uretilen are stored, and the remaining quantity,
    /// percentage and status are derived from them on each read.
    /// </summary>
    public class GunlukUretimSatiri
    {
        public string IsEmriNo { get; set; }
        public DateTime? Tarih { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriAdi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Planlanan { get; set; }
        public double Uretilen { get; set; }
        public string Birim { get; set; }
        public string SiparisNo { get; set; }
        public string Tipi { get; set; }

        /// <summary>
        /// Clamped at zero: 100 planned and 120 produced give Kalan 0, while Yuzde is 120 and
        /// Asildi is true.
        /// </summary>
        public double Kalan => Math.Max(0, Planlanan - Uretilen);
        /// <summary>
        /// A plan of zero gives 0% rather than dividing by zero.
        /// </summary>
        public double Yuzde => Planlanan > 0 ? (Uretilen / Planlanan * 100.0) : 0;
        public string Durum
        {
            get
            {
                // The checks run in order. A plan of zero with nothing produced already counts as
                // completed, because 0 >= 0.
                if (Uretilen >= Planlanan) return "Tamamlandı";
                if (Uretilen > 0) return "Devam Ediyor";
                return "Başlanmadı";
            }
        }
        /// <summary>
        /// Uses the same test as the "Tamamlandı" status, so the two always agree.
        /// </summary>
        public bool Tamamlandi => Uretilen >= Planlanan;
        public bool Asildi => Uretilen > Planlanan;
    }
}
