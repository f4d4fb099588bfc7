/*
 * Lists work orders that are active, not yet loaded, created inside a date range and fully
 * produced, and lets the user flip a shipment-approval flag on each one. LoadAsync fills the
 * season and customer lists and then runs ListeleAsync. Picking a season through SezonSec sets
 * SeciliSezon, which starts a new listing unless seasons are being refilled or a listing is
 * already running. Customer search text filters an in-memory copy of all customers, and
 * _isFilteringMusteri stops filtering while the code itself writes the search or selection.
 * ListeleAsync reads the database on a background task and refills Satirlar after the await, while
 * OnayToggleAsync writes the flag with a direct UPDATE and changes the row only when a database
 * row was affected.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Sevkiyat Hazır Onayı: üretimi bitmiş (yüklenmemiş, ancak artık sevk edilebilecek) iş
    /// emirlerini listeler ve her satıra "SEVKİYATA ONAYLA" / "ONAYI KALDIR" butonu ekler.
    /// Onaylanan iş emirlerinin SEVKIYATONAY bayrağı IXVONOR_ISEMIRLERI üzerinde işaretlenir.
    /// </summary>
    public class SevkiyatHazirOnayiViewModel : BaseViewModel
    {
        /// <summary>
        /// The default range is the last seven days up to today, and FiltreleriTemizle restores the
        /// same range.
        /// </summary>
        private DateTime _tarihBaslangic = DateTime.Today.AddDays(-7);
        private DateTime _tarihBitis = DateTime.Today;
        /// <summary>
        /// Set while the code itself writes MusteriArama or SeciliMusteri. While it is set,
        /// FiltreleMusteri returns early and the SeciliMusteri setter does not copy text into the
        /// search box.
        /// </summary>
        private bool _isFilteringMusteri;
        private MusteriDisplayItem _seciliMusteri;
        private string _musteriArama;
        /// <summary>
        /// Holds every customer loaded by LoadMusteriList. MusteriList is always rebuilt from this
        /// list, so filtering never loses entries.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriList = new List<MusteriDisplayItem>();

        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; } = new ObservableCollection<MusteriDisplayItem>();
        public ObservableCollection<SezonDisplayItem> Sezonlar { get; set; } = new ObservableCollection<SezonDisplayItem>();
        /// <summary>
        /// True while Sezonlar is being refilled, so any selection change raised by the refill does
        /// not start a listing.
        /// </summary>
        private bool _sezonlarYukleniyor;
        private SezonDisplayItem _seciliSezon;
        public ObservableCollection<SevkiyatHazirSatiri> Satirlar { get; set; } = new ObservableCollection<SevkiyatHazirSatiri>();

        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged(nameof(TarihBaslangic)); } }
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged(nameof(TarihBitis)); } }
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // Selecting a customer puts its DisplayText into the search box with the flag set,
                // so the list is not refiltered down to that text. Setting null leaves the search
                // text as it is.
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
        /// Only a real change notifies and refilters, so writing the same text again is ignored.
        /// </summary>
        public string MusteriArama { get => _musteriArama; set { if (_musteriArama != value) { _musteriArama = value; OnPropertyChanged(nameof(MusteriArama)); FiltreleMusteri(); } } }
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                // Re-selecting the same item is ignored, so it does not start a reload.
                if (_seciliSezon == value) return;
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // Runs without waiting for the result. ListeleAsync catches its own exceptions and
                // also returns early when Yukleniyor is set.
                if (!_sezonlarYukleniyor && !Yukleniyor)
                    _ = ListeleAsync();
            }
        }
        private int _toplamKayit;
        public int ToplamKayit { get => _toplamKayit; set { _toplamKayit = value; OnPropertyChanged(nameof(ToplamKayit)); } }
        /// <summary>
        /// Counted on every read. Satirlar does not raise this name, so the code raises it by hand
        /// after a listing and after each toggle.
        /// </summary>
        public int OnayliSayisi => Satirlar.Count(s => s.SevkiyatOnay);
        private string _statusMessage = "Hazır";
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); } }
        private bool _yukleniyor;
        public bool Yukleniyor { get => _yukleniyor; set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); } }

        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand OnayToggleCommand { get; }
        public ICommand SezonSecCommand { get; }

        public SevkiyatHazirOnayiViewModel()
        {
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            OnayToggleCommand = new RelayCommand<SevkiyatHazirSatiri>(async s => await OnayToggleAsync(s));
            SezonSecCommand = new RelayCommand<SezonDisplayItem>(SezonSec);
        }

        /// <summary>
        /// Seasons and customers load synchronously before the first listing, so the filter lists
        /// are filled when rows arrive.
        /// </summary>
        public override async Task LoadAsync()
        {
            LoadSezonlar();
            LoadMusteriList();
            await ListeleAsync();
        }

        private void LoadSezonlar()
        {
            try
            {
                var connStr = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;

                using (var context = new IxvonorDbContext(connStr))
                {
                    // The first ToList runs the filtered and ordered query in the database. The
                    // projection into display items happens in memory.
                    var list = context.Set<IxvonorSezonlar>()
                        .Where(s => s.Aktif && s.Gorunsun)
                        .OrderBy(s => s.Kodu)
                        .ToList()
                        .Select(s => new SezonDisplayItem { LogicalRef = s.LogicalRef, DisplayText = s.Kodu, IsSelected = false })
                        .ToList();

                    // Clearing the collection can push a null selection back into SeciliSezon, and
                    // this flag keeps that from starting a listing.
                    _sezonlarYukleniyor = true;
                    Sezonlar.Clear();
                    foreach (var s in list) Sezonlar.Add(s);
                    _sezonlarYukleniyor = false;
                }
            }
            catch (Exception)
            {
                // Reset on failure so that later season selections can still trigger a listing.
                _sezonlarYukleniyor = false;
            }
        }

        /// <summary>
        /// Keeps a single season marked by clearing IsSelected on every item before marking the
        /// chosen one. A null argument is ignored.
        /// </summary>
        private void SezonSec(SezonDisplayItem sezon)
        {
            if (sezon == null) return;
            foreach (var s in Sezonlar) s.IsSelected = false;
            sezon.IsSelected = true;
            SeciliSezon = sezon;
        }

        private void MusteriTemizle()
        {
            // With the flag set, both writes skip filtering and skip copying text. A single
            // FiltreleMusteri call with empty text then restores the full list.
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            MusteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri();
        }

        /// <summary>
        /// Only the dates and the customer are reset. The season is kept, and no listing is
        /// started.
        /// </summary>
        private void FiltreleriTemizle()
        {
            TarihBaslangic = DateTime.Today.AddDays(-7);
            TarihBitis = DateTime.Today;
            MusteriTemizle();
        }

        private void LoadMusteriList()
        {
            try
            {
                var connStr = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;

                // Falls back to 126 when the session has no selected firm. The firm number is
                // appended to the view name, so firm 5 reads VIEW_IXVONOR_MUSTERILER_5.
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                var list = new List<MusteriDisplayItem>();

                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A database NULL in KODU or UNVAN comes through as an empty string,
                            // because DBNull's ToString returns "".
                            list.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString()
                            });
                        }
                    }
                }

                // The master list is replaced and MusteriList is shown unfiltered, whatever is in
                // the search box.
                _allMusteriList = list;
                MusteriList.Clear();
                foreach (var m in list) MusteriList.Add(m);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Matches the trimmed, lower-cased search text as a substring of either code or title. For
        /// example, "ab" matches the code "XAB1". Empty text shows everyone.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteriList == null) return;
            var arama = MusteriArama?.Trim().ToLower();

            IEnumerable<MusteriDisplayItem> filtered;
            if (string.IsNullOrWhiteSpace(arama))
            {
                filtered = _allMusteriList;
            }
            else
            {
                filtered = _allMusteriList.Where(m =>
                    (m.Kodu ?? "").ToLower().Contains(arama) || (m.Unvan ?? "").ToLower().Contains(arama));
            }

            MusteriList.Clear();
            foreach (var m in filtered) MusteriList.Add(m);
        }

        private async Task ListeleAsync()
        {
            // A second call while one is running returns at once and does not queue.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "İş emirleri yükleniyor...";

            try
            {
                var connStr = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                DateTime bas = TarihBaslangic.Date;
                // Makes the end date inclusive. It runs up to the last tick of TarihBitis's day,
                // so orders recorded late that evening are still included.
                DateTime bit = TarihBitis.Date.AddDays(1).AddTicks(-1);
                // Filter values are read here, before Task.Run, so the background code does not
                // touch view-model properties.
                var seciliMusteriId = _seciliMusteri?.LogicalRef;
                var sezonRef = SeciliSezon?.LogicalRef;
                // Uses 0 when no season is chosen. With a season chosen, orders that have no
                // season are still included by the query below.
                var sezonIdFiltre = sezonRef ?? 0;

                var source = await Task.Run(() =>
                {
                    var rows = new List<SevkiyatHazirSatiri>();

                    // YUKLEMETAMAMLANDIMI = false olan iş emirleri; tarih aralığı + müşteri + sezon filtreli.
                    using (var ctx = new IxvonorDbContext(connStr))
                    {
                        var isEmirleri = ctx.Set<IxvonorIsEmri>()
                            .Where(x => x.Aktif && !x.YuklemeTamamlandimi
                                && x.KayitZamani >= bas && x.KayitZamani <= bit
                                && (sezonRef == null || x.SezonId == sezonIdFiltre || x.SezonId == null));
                        // A customer reference of 0 counts as no customer filter.
                        if (seciliMusteriId.HasValue && seciliMusteriId.Value != 0)
                            isEmirleri = isEmirleri.Where(x => x.MusteriId == seciliMusteriId.Value);
                        var isEmriList = isEmirleri.OrderByDescending(x => x.KayitZamani).ToList();

                        // Referans sorguları (tekil sorgu yerine tek seferde yüklüyoruz)
                        var stokLookup = new Dictionary<int, KeyValuePair<string, string>>();
                        // Keyed by LOGICALREF. The indexer assignment means a repeated key
                        // overwrites the earlier entry instead of throwing.
                        var musteriLookup = new Dictionary<int, KeyValuePair<string, string>>();
                        using (var conn = new SqlConnection(connStr))
                        {
                            // Both lookup queries share one connection in turn, and each reader is
                            // disposed before the next command runs.
                            conn.Open();
                            using (var cmd = new SqlCommand($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", conn))
                            using (var reader = cmd.ExecuteReader())
                                while (reader.Read()) stokLookup[Convert.ToInt32(reader["LOGICALREF"])] = new KeyValuePair<string, string>(reader["STOKKODU"]?.ToString(), reader["STOKADI"]?.ToString());
                            using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", conn))
                            using (var reader = cmd.ExecuteReader())
                                while (reader.Read()) musteriLookup[Convert.ToInt32(reader["LOGICALREF"])] = new KeyValuePair<string, string>(reader["KODU"]?.ToString(), reader["UNVAN"]?.ToString());
                        }
                        // Maps every order master's LogicalRef to its FisNo in memory, so each row
                        // can get its order number without a separate query.
                        var siparisLookup = ctx.Set<IxvonorSiparisMaster>().ToList().ToDictionary(m => m.LogicalRef, m => m.FisNo);
                        // The produced-quantity table is loaded once per listing and then queried
                        // per work order by order, stock, order and order-line ids.
                        var urt = UretilenMiktarTablosu.Yukle(connStr);

                        foreach (var ie in isEmriList)
                        {
                            double yapilan = urt.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId);
                            // Keeps only fully produced orders. With 100 planned, 99.5 produced is
                            // skipped and 100 or more is listed. Planned quantities of zero or
                            // less are always skipped.
                            if (ie.Miktar <= 0 || yapilan < ie.Miktar) continue;

                            // A missing stock leaves a default pair with null key and value, which
                            // become "" below.
                            stokLookup.TryGetValue(ie.StokId, out var stok);
                            string musteriKodu = "", musteriAdi = "";
                            // A MusteriId of 0 means no customer, so code and name stay empty.
                            if (ie.MusteriId != 0 && musteriLookup.TryGetValue(ie.MusteriId, out var mus))
                            {
                                musteriKodu = mus.Key ?? "";
                                musteriAdi = mus.Value ?? "";
                            }

                            // siparisNo stays null when there is no match. SiparisNo below is
                            // empty whenever SiparisId is 0.
                            siparisLookup.TryGetValue(ie.SiparisId, out string siparisNo);

                            rows.Add(new SevkiyatHazirSatiri
                            {
                                IsEmriId = ie.LogicalRef,
                                IsEmriNo = ie.IsEmriNo,
                                Tarih = ie.KayitZamani,
                                MusteriKodu = musteriKodu,
                                MusteriAdi = musteriAdi,
                                StokKodu = stok.Key ?? "",
                                StokAdi = stok.Value ?? "",
                                Planlanan = ie.Miktar,
                                Uretilen = yapilan,
                                Birim = ie.BirimKodu,
                                SiparisNo = ie.SiparisId != 0 ? (siparisNo ?? "") : "",
                                PartiNo = ie.PartiNo,
                                NetAgirlik = ie.NetAgirlik,
                                BrutAgirlik = ie.BrutAgirlik,
                                Tipi = IsEmriTipiAdi(ie.IsEmriTipi),
                                SevkiyatOnay = ie.SevkiyatOnay
                            });
                        }
                    }

                    return rows;
                });

                // Rows are replaced in full after the await, never merged with the previous list.
                Satirlar.Clear();
                foreach (var item in source) Satirlar.Add(item);
                ToplamKayit = source.Count;
                OnPropertyChanged(nameof(OnayliSayisi));
                // OnayliSayisi is counted over the new rows, so the message shows both totals.
                StatusMessage = $"{source.Count} tamamlanmış iş emri listelendi ({OnayliSayisi} onaylı).";
            }
            catch (Exception ex)
            {
                // On any error the previous rows and count stay in place.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // Always cleared, so a failed listing does not block later ones.
                Yukleniyor = false;
            }
        }

        private async Task OnayToggleAsync(SevkiyatHazirSatiri satir)
        {
            if (satir == null) return;
            // The target value comes from the row's current state and is applied to the row only
            // after the database confirms it.
            bool yeni = !satir.SevkiyatOnay;
            try
            {
                var connStr = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                // Written as user 0 when the session has no user.
                int kullaniciId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

                bool ok = await Task.Run(() =>
                {
                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        // The WHERE also requires the order to be not loaded, with NULL counted as
                        // not loaded. An order loaded since the listing therefore updates zero
                        // rows and goes to the else branch.
                        using (var cmd = new SqlCommand(@"UPDATE IXVONOR_ISEMIRLERI
                                    SET SEVKIYATONAY = @v, GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul
                                    WHERE LOGICALREF = @ref AND ISNULL(YUKLEMETAMAMLANDIMI, 0) = 0", conn))
                        {
                            cmd.Parameters.AddWithValue("@v", yeni);
                            cmd.Parameters.AddWithValue("@now", DateTime.Now);
                            cmd.Parameters.AddWithValue("@kul", kullaniciId);
                            cmd.Parameters.AddWithValue("@ref", satir.IsEmriId);
                            return cmd.ExecuteNonQuery() > 0;
                        }
                    }
                });

                if (ok)
                {
                    // The setter also refreshes OnayDurumText and OnayButonText, so the row's
                    // button flips.
                    satir.SevkiyatOnay = yeni;
                    OnPropertyChanged(nameof(OnayliSayisi));
                    StatusMessage = yeni
                        ? $"{satir.IsEmriNo} sevkiyata onaylandı."
                        : $"{satir.IsEmriNo} sevkiyat onayı kaldırıldı.";
                    // The log entry is written only after a successful update and uses the same
                    // text as the status line.
                    Services.LogServisi.Aksiyon("SevkiyatOnay", yeni ? "Onayla" : "OnayKaldir", "IXVONOR_ISEMIRLERI", satir.IsEmriId, null,
                        aciklama: yeni ? $"{satir.IsEmriNo} sevkiyata onaylandı." : $"{satir.IsEmriNo} sevkiyat onayı kaldırıldı.");
                }
                else
                {
                    StatusMessage = "Güncelleme yapılamadı (iş emri yüklenmiş olabilir).";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Onay hatası: " + ex.Message;
            }
        }

        private static string IsEmriTipiAdi(int tip)
        {
            // A value not defined in IsEmriTipi comes back as its digits, so no row is left
            // without a type text.
            if (!Enum.IsDefined(typeof(IsEmriTipi), tip)) return $"{tip}";
            switch ((IsEmriTipi)tip)
            {
                case IsEmriTipi.SipariseBagli: return "Siparişe Bağlı";
                case IsEmriTipi.Serbest: return "Serbest";
                case IsEmriTipi.LOGOMarketSiparis: return "LOGO Market Sipariş";
                case IsEmriTipi.LOGOHalSiparis: return "LOGO Hal Sipariş";
                default: return $"{tip}";
            }
        }
    }

    /// <summary>
    /// One listed work order. Only SevkiyatOnay and its two derived texts raise change
    /// notifications. The other properties are set once when the row is built.
    /// </summary>
    public class SevkiyatHazirSatiri : INotifyPropertyChanged
    {
        public int IsEmriId { get; set; }
        public string IsEmriNo { get; set; }
        public DateTime? Tarih { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriAdi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Planlanan { get; set; }
        public double Uretilen { get; set; }
        /// <summary>
        /// Planned minus produced. Since listed rows have produced at least planned, this is zero
        /// or negative; for example, 100 planned and 105 produced gives -5.
        /// </summary>
        public double Kalan => Planlanan - Uretilen;
        public string Birim { get; set; }
        public string SiparisNo { get; set; }
        public string PartiNo { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string Tipi { get; set; }

        private bool _sevkiyatOnay;
        public bool SevkiyatOnay
        {
            get => _sevkiyatOnay;
            // Raises the two derived names as well, because they have no setters of their own that
            // could notify.
            set { _sevkiyatOnay = value; OnPropertyChanged(nameof(SevkiyatOnay)); OnPropertyChanged(nameof(OnayDurumText)); OnPropertyChanged(nameof(OnayButonText)); }
        }

        public string OnayDurumText => SevkiyatOnay ? "ONAYLI" : "Onay Bekliyor";
        public string OnayButonText => SevkiyatOnay ? "ONAYI KALDIR" : "SEVKİYATA ONAYLA";

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
