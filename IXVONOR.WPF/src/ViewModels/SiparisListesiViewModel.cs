/*
 * Drives the order list screen: filter lookups, a parameterised order query, and in-memory text
 * filtering. LoadAsync fills the season, customer and batch lookups on a worker thread using raw
 * SQL, then runs ListeleAsync. ListeleAsync captures the current filters, builds SQL with
 * conditions only for the filters that are set, runs it on the thread pool and caches the rows in
 * _tumSiparisler. UygulaGenelFiltre then narrows that cache into the bound Siparisler collection
 * by free-text tokens. The customer and batch search boxes filter cached lists in memory. The
 * flags _yukluyor, _isFilteringMusteri and Yukleniyor stop automatic reloads, re-filtering and
 * overlapping queries while bulk updates run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// One grid row per order. Type name, season text and status are already turned into display
    /// strings when the row is read.
    /// </summary>
    public class SiparisListesiSatiri
    {
        public int LogicalRef { get; set; }
        public string FisNo { get; set; }
        public string BelgeNo { get; set; }
        public DateTime Tarih { get; set; }
        public string SiparisTipiAdi { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string PartiKodu { get; set; }
        public string SezonAdi { get; set; }
        /// <summary>
        /// Aktarıldı takes precedence over Onaylandı; an order with neither flag shows Bekliyor.
        /// </summary>
        public string Durum { get; set; }
    }

    public class SiparisListesiViewModel : BaseViewModel
    {
        /// <summary>
        /// Backs Yukleniyor, which makes ListeleAsync return immediately while another query is
        /// still running.
        /// </summary>
        private bool _yukleniyor;
        /// <summary>
        /// While true, changing SeciliSezon does not start an automatic listing. It is set during
        /// lookup loading and during a filter reset.
        /// </summary>
        private bool _yukluyor;
        private SiparisTipiFiltreItem _seciliSiparisTipi;
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Breaks the loop between SeciliMusteri, MusteriArama and FiltreleMusteri while one of
        /// them updates the others.
        /// </summary>
        private bool _isFilteringMusteri;
        private bool _isFilteringParti;
        /// <summary>
        /// Full lookup lists kept from LoadLookups. The search boxes filter these into MusteriList
        /// and PartiKodlari without going back to the database.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();
        private List<string> _tumPartiKodlari = new List<string>();

        public bool Yukleniyor
        {
            get => _yukleniyor;
            set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); }
        }

        /// <summary>
        /// "Tümü" has a null Tipi, and ListeleAsync adds no type condition in that case.
        /// </summary>
        public ObservableCollection<SiparisTipiFiltreItem> SiparisTipleri { get; } =
            new ObservableCollection<SiparisTipiFiltreItem>
            {
                new SiparisTipiFiltreItem { Ad = "Tümü",   Tipi = null },
                new SiparisTipiFiltreItem { Ad = "Stok",   Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Stok },
                new SiparisTipiFiltreItem { Ad = "İhracat", Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Ihracat },
                new SiparisTipiFiltreItem { Ad = "Market", Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Market },
                new SiparisTipiFiltreItem { Ad = "Hal",    Tipi = (int)IXVONOR.Core.Enums.SiparisTipi.Hal },
            };

        public ObservableCollection<SezonDisplayItem> Sezonlar { get; } = new ObservableCollection<SezonDisplayItem>();
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();
        public ObservableCollection<string> PartiKodlari { get; } = new ObservableCollection<string>();
        public ObservableCollection<SiparisListesiSatiri> Siparisler { get; } = new ObservableCollection<SiparisListesiSatiri>();

        public SiparisTipiFiltreItem SeciliSiparisTipi
        {
            get => _seciliSiparisTipi;
            // Unlike SeciliSezon, changing the type does not re-query; the user must run
            // ListeleCommand. The same holds for the dates, batch and customer.
            set { _seciliSiparisTipi = value; OnPropertyChanged(nameof(SeciliSiparisTipi)); }
        }

        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // The returned task is discarded. ListeleAsync reports its own errors through
                // StatusMessage.
                if (!_yukluyor) _ = ListeleAsync();
            }
        }

        private MusteriDisplayItem _seciliMusteri;
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                // Writing the backing field skips the MusteriArama setter, so the customer list is
                // not re-filtered by the chosen customer's text. The flag also makes
                // FiltreleMusteri return if it is reached during this update. A null selection
                // leaves the search text as it is.
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    _musteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
            }
        }

        private string _musteriArama;
        public string MusteriArama
        {
            get => _musteriArama;
            // The equality check avoids re-filtering when the binding writes back the same text.
            set { if (_musteriArama == value) return; _musteriArama = value; OnPropertyChanged(nameof(MusteriArama)); FiltreleMusteri(); }
        }

        private string _seciliParti;
        public string SeciliParti
        {
            get => _seciliParti;
            set { _seciliParti = value; OnPropertyChanged(nameof(SeciliParti)); }
        }

        private string _partiArama;
        public string PartiArama
        {
            get => _partiArama;
            set { if (_partiArama == value) return; _partiArama = value; OnPropertyChanged(nameof(PartiArama)); FiltreleParti(); }
        }

        /// <summary>
        /// The default range runs from three months ago up to today.
        /// </summary>
        private DateTime _baslangicTarihi = DateTime.Today.AddMonths(-3);
        public DateTime BaslangicTarihi
        {
            get => _baslangicTarihi;
            set { _baslangicTarihi = value; OnPropertyChanged(nameof(BaslangicTarihi)); }
        }

        private DateTime _bitisTarihi = DateTime.Today;
        public DateTime BitisTarihi
        {
            get => _bitisTarihi;
            set { _bitisTarihi = value; OnPropertyChanged(nameof(BitisTarihi)); }
        }

        private string _genelArama;
        public string GenelArama
        {
            get => _genelArama;
            // Filters only the rows already loaded; no database query is made.
            set { _genelArama = value; OnPropertyChanged(nameof(GenelArama)); UygulaGenelFiltre(); }
        }

        /// <summary>
        /// Unfiltered result of the last query, which UygulaGenelFiltre narrows into Siparisler.
        /// </summary>
        private List<SiparisListesiSatiri> _tumSiparisler = new List<SiparisListesiSatiri>();

        private SiparisListesiSatiri _seciliSiparis;
        public SiparisListesiSatiri SeciliSiparis
        {
            get => _seciliSiparis;
            set { _seciliSiparis = value; OnPropertyChanged(nameof(SeciliSiparis)); }
        }

        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }

        private string ConnStr => CurrentUserSession.ConnectionString;
        /// <summary>
        /// Falls back to 126 when the session has no selected firm. The number is inserted into the
        /// customer view name in both the lookup query and the list query.
        /// </summary>
        private int FirmaNo => CurrentUserSession.SeciliFirmaNo ?? 126;

        public SiparisListesiViewModel()
        {
            // Assigned to the backing field so the screen starts on "Tümü" without raising a
            // change.
            _seciliSiparisTipi = SiparisTipleri.FirstOrDefault();
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
        }

        public override async Task LoadAsync()
        {
            // Keeps SeciliSezon from triggering its own listing while the lookup collections are
            // replaced, so only the explicit ListeleAsync below runs.
            _yukluyor = true;
            await Task.Run(() => LoadLookups());
            _yukluyor = false;
            await ListeleAsync();
        }

        private void LoadLookups()
        {
            try
            {
                var sezonlar = new List<SezonDisplayItem>();
                var musteriler = new List<MusteriDisplayItem>();
                var partiler = new List<string>();

                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // Only seasons that are both active and visible are listed, ordered by code;
                    // the code is also the display text.
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU", conn))
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            sezonlar.Add(new SezonDisplayItem { LogicalRef = Convert.ToInt32(reader["LOGICALREF"]), DisplayText = reader["KODU"]?.ToString() });

                    using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo} ORDER BY UNVAN", conn))
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            musteriler.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                Kodu = reader["KODU"]?.ToString(),
                                Unvan = reader["UNVAN"]?.ToString(),
                            });

                    // ISNULL(AKTIF,1) treats a null flag as active. Blank codes that pass the SQL
                    // are dropped in C# as well.
                    using (var cmd = new SqlCommand("SELECT DISTINCT PARTIKODU FROM IXVONOR_SIPARISPARTILER WHERE ISNULL(AKTIF,1) = 1 AND PARTIKODU IS NOT NULL ORDER BY PARTIKODU", conn))
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                        {
                            var p = reader["PARTIKODU"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(p)) partiler.Add(p);
                        }
                }

                // The caches are replaced from the worker thread before the bound collections are
                // updated.
                _allMusteri = musteriler;
                _tumPartiKodlari = partiler;

                // The bound collections are changed on the UI dispatcher, and Invoke blocks the
                // worker until that finishes. If an earlier step throws, the previous caches and
                // collections are kept.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Sezonlar.Clear(); foreach (var s in sezonlar) Sezonlar.Add(s);
                    MusteriList.Clear(); foreach (var m in musteriler) MusteriList.Add(m);
                    PartiKodlari.Clear(); foreach (var p in partiler) PartiKodlari.Add(p);
                });
            }
            catch (Exception)
            {
                // lookup hatası sessizce geçilir
            }
        }

        private void FiltreleMusteri()
        {
            // An empty search restores the full list. Matching runs against code and title joined
            // by a space, so code "M01" with title "Yildiz" becomes "m01 yildiz", and the search
            // "01 yil" matches across the space.
            if (_isFilteringMusteri || _allMusteri == null) return;
            var arama = _musteriArama?.Trim().ToLowerInvariant();
            var query = _allMusteri;
            if (!string.IsNullOrWhiteSpace(arama))
                query = _allMusteri.Where(m => (m.Kodu + " " + m.Unvan).ToLowerInvariant().Contains(arama)).ToList();
            MusteriList.Clear();
            foreach (var m in query) MusteriList.Add(m);
        }

        private void MusteriTemizle()
        {
            // With the flag set, clearing the selection and the text causes no nested filtering.
            // The final FiltreleMusteri call then runs with empty text and restores the full
            // customer list.
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            _musteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri();
        }

        private void FiltreleParti()
        {
            if (_isFilteringParti || _tumPartiKodlari == null) return;
            // Same rule as the customer filter, applied to the cached batch codes; an empty search
            // shows them all.
            var arama = _partiArama?.Trim().ToLowerInvariant();
            var query = _tumPartiKodlari as IEnumerable<string>;
            if (!string.IsNullOrWhiteSpace(arama))
                query = _tumPartiKodlari.Where(p => (p ?? "").ToLowerInvariant().Contains(arama));
            PartiKodlari.Clear();
            foreach (var p in query) PartiKodlari.Add(p);
        }

        private void FiltreleriTemizle()
        {
            // Suppresses the listing that SeciliSezon = null would start, so exactly one listing
            // runs after every filter is reset.
            _yukluyor = true;
            SeciliSiparisTipi = SiparisTipleri.FirstOrDefault();
            SeciliSezon = null;
            BaslangicTarihi = DateTime.Today.AddMonths(-3);
            BitisTarihi = DateTime.Today;
            SeciliParti = null;
            // The backing fields are written directly to avoid setter side effects. The batch list
            // is re-filtered explicitly, and the general filter is applied by the ListeleAsync
            // call at the end.
            _partiArama = "";
            OnPropertyChanged(nameof(PartiArama));
            FiltreleParti();
            _genelArama = "";
            OnPropertyChanged(nameof(GenelArama));
            MusteriTemizle();
            _yukluyor = false;
            _ = ListeleAsync();
        }

        private async Task ListeleAsync()
        {
            // A call made while a query is running is dropped, not queued, so filter changes made
            // meanwhile wait for the next listing.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "Siparişler yükleniyor...";
            try
            {
                // Filter values are captured on the UI thread before Task.Run, so the worker never
                // reads bound properties.
                var bas = BaslangicTarihi.Date;
                // Makes the end date inclusive by comparing strictly below the next day's
                // midnight. For example, 2 → everything before 3 00:00.
                var bit = BitisTarihi.Date.AddDays(1);
                int? tip = SeciliSiparisTipi?.Tipi;
                int? sezonId = SeciliSezon?.LogicalRef;
                int? musteriId = SeciliMusteri?.LogicalRef;
                string parti = string.IsNullOrWhiteSpace(SeciliParti) ? null : SeciliParti.Trim();
                int firmaNo = FirmaNo;
                string connStr = ConnStr;

                var lista = await Task.Run(() =>
                {
                    var list = new List<SiparisListesiSatiri>();
                    // The season column uses the order's own season code. Without one, it uses the
                    // season of an active work order linked to the order.
                    string sql = $@"
                        SELECT m.LOGICALREF, m.TARIH, m.FISNO, m.BELGENO, m.SIPARISTIPI,
                               ISNULL(m.ONAY,0) AS ONAY, ISNULL(m.AKTARILDI,0) AS AKTARILDI,
                               cu.KODU AS M_KODU, cu.UNVAN AS M_UNVAN,
                               sp.PARTIKODU AS PARTI,
                               COALESCE(szm.KODU,
                               (SELECT TOP 1 sz.KODU FROM IXVONOR_ISEMIRLERI ie2
                                  JOIN IXVONOR_SEZONLAR sz ON ie2.SEZONID = sz.LOGICALREF
                                  WHERE ie2.SIPARISID = m.LOGICALREF AND ISNULL(ie2.AKTIF,1) = 1)) AS SEZON
                        FROM IXVONOR_SIPARISMASTER m
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} cu ON m.MUSTERIID = cu.LOGICALREF
                        LEFT JOIN IXVONOR_SIPARISPARTILER sp ON m.SIPARISPARTIID = sp.LOGICALREF
                        LEFT JOIN IXVONOR_SEZONLAR szm ON m.SEZONID = szm.LOGICALREF
                        WHERE ISNULL(m.AKTIF,1) = 1
                          AND m.TARIH >= @Bas AND m.TARIH < @Bit";

                    // Conditions are appended only for filters that are set, and their values are
                    // bound as parameters below.
                    if (tip.HasValue) sql += " AND m.SIPARISTIPI = @Tip";
                    // A selected season matches orders that carry it, or orders with no season
                    // whose active work orders include it. It also matches orders with no season
                    // and no active work orders, so such an order appears under every selected
                    // season.
                    if (sezonId.HasValue) sql += @" AND (
                          m.SEZONID = @Sezon
                          OR (m.SEZONID IS NULL AND (
                              EXISTS (SELECT 1 FROM IXVONOR_ISEMIRLERI ie WHERE ie.SIPARISID = m.LOGICALREF AND ie.SEZONID = @Sezon AND ISNULL(ie.AKTIF,1) = 1)
                              OR NOT EXISTS (SELECT 1 FROM IXVONOR_ISEMIRLERI ie3 WHERE ie3.SIPARISID = m.LOGICALREF AND ISNULL(ie3.AKTIF,1) = 1))))";
                    if (musteriId.HasValue) sql += " AND m.MUSTERIID = @Musteri";
                    if (parti != null) sql += " AND sp.PARTIKODU = @Parti";

                    // Newest first; orders with the same date are ordered by descending
                    // LOGICALREF.
                    sql += " ORDER BY m.TARIH DESC, m.LOGICALREF DESC";

                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@Bas", bas);
                            cmd.Parameters.AddWithValue("@Bit", bit);
                            if (tip.HasValue) cmd.Parameters.AddWithValue("@Tip", tip.Value);
                            if (sezonId.HasValue) cmd.Parameters.AddWithValue("@Sezon", sezonId.Value);
                            if (musteriId.HasValue) cmd.Parameters.AddWithValue("@Musteri", musteriId.Value);
                            if (parti != null) cmd.Parameters.AddWithValue("@Parti", parti);

                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // A null type becomes -1, which TipAdi turns into an empty
                                    // string.
                                    int t = reader["SIPARISTIPI"] != DBNull.Value ? Convert.ToInt32(reader["SIPARISTIPI"]) : -1;
                                    bool onay = reader["ONAY"] != DBNull.Value && Convert.ToBoolean(reader["ONAY"]);
                                    bool ak = reader["AKTARILDI"] != DBNull.Value && Convert.ToBoolean(reader["AKTARILDI"]);

                                    // A null date becomes DateTime.MinValue, and a null or empty
                                    // season becomes "(atanmadı)".
                                    list.Add(new SiparisListesiSatiri
                                    {
                                        LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                        Tarih = reader["TARIH"] != DBNull.Value ? Convert.ToDateTime(reader["TARIH"]) : DateTime.MinValue,
                                        FisNo = reader["FISNO"]?.ToString(),
                                        BelgeNo = reader["BELGENO"]?.ToString(),
                                        SiparisTipiAdi = TipAdi(t),
                                        MusteriKodu = reader["M_KODU"]?.ToString(),
                                        MusteriUnvan = reader["M_UNVAN"]?.ToString(),
                                        PartiKodu = reader["PARTI"]?.ToString(),
                                        SezonAdi = reader["SEZON"] == DBNull.Value || string.IsNullOrEmpty(reader["SEZON"].ToString()) ? "(atanmadı)" : reader["SEZON"].ToString(),
                                        Durum = ak ? "Aktarıldı" : (onay ? "Onaylandı" : "Bekliyor"),
                                    });
                                }
                            }
                        }
                    }
                    return list;
                });

                // The cache is replaced and the current general search is re-applied, so typed
                // search text survives a reload. The status shows the unfiltered count.
                _tumSiparisler = lista;
                UygulaGenelFiltre();
                StatusMessage = $"{lista.Count} sipariş listelendi.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // Reset in finally, so a failed query does not block later listings.
                Yukleniyor = false;
            }
        }

        private void UygulaGenelFiltre()
        {
            var q = _genelArama?.Trim().ToLowerInvariant();
            IEnumerable<SiparisListesiSatiri> query = _tumSiparisler;
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Splits on spaces and tabs, and every token must appear somewhere in the joined
                // row text, in any field and any order. For example, "ab 2024" keeps a row whose
                // title contains "ab" and whose document number contains "2024"; null fields join
                // as empty text.
                var tokenlar = q.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                query = _tumSiparisler.Where(x =>
                {
                    var metin = string.Join(" ",
                        x.FisNo, x.BelgeNo, x.MusteriKodu, x.MusteriUnvan,
                        x.PartiKodu, x.SezonAdi, x.SiparisTipiAdi)?.ToLowerInvariant();
                    return tokenlar.All(tk => metin.Contains(tk));
                });
            }

            Siparisler.Clear();
            foreach (var s in query) Siparisler.Add(s);
        }

        /// <summary>
        /// Codes 0 to 3 get names, any other non-negative code is shown as its digits, and a
        /// negative code such as -1 for a null type gives an empty string.
        /// </summary>
        private static string TipAdi(int t)
        {
            switch (t)
            {
                case 0: return "Stok";
                case 1: return "İhracat";
                case 2: return "Market";
                case 3: return "Hal";
                default: return t >= 0 ? $"{t}" : "";
            }
        }

        /// <summary>
        /// Opens the order window without blocking and starts its loading without awaiting it. An
        /// UnauthorizedAccessException thrown inside the try gets a warning dialog; any other error
        /// is shown only in the status bar.
        /// </summary>
        public void DetayAc(SiparisListesiSatiri row)
        {
            if (row == null) return;
            try
            {
                var win = new SiparisOlusturWindow();
                var vm = new SiparisOlusturViewModel(row.LogicalRef);
                win.DataContext = vm;
                win.Show();
                _ = vm.LoadAsync();
                StatusMessage = $"Sipariş açıldı: {row.FisNo}";
            }
            catch (System.UnauthorizedAccessException)
            {
                StatusMessage = "Sipariş açma yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Sipariş oluşturma/düzenleme yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }
    }
}
