/*
 * Lists open sales-order lines from the per-company, per-period LG_ tables and lets the user
 * filter them by date range, order number and customer, then export the grid to Excel or PDF.
 * LoadAsync first fills the customer autocomplete from a company view, then runs the query. The
 * customer box keeps an unfiltered master list and a bound, filtered copy; a reentrancy flag stops
 * the selection and the search text from re-filtering each other. The query runs on a worker
 * thread and replaces the grid only when it succeeds; company and period numbers come from
 * CurrentUserSession.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class BekleyenSiparislerViewModel : BaseViewModel
    {
        // ── Filtre state ──
        private DateTime _tarihBaslangic = DateTime.Today.AddYears(-1);
        /// <summary>
        /// The default range is one year back to today; FiltreleriTemizle restores the same values.
        /// </summary>
        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged(nameof(TarihBaslangic)); } }
        private DateTime _tarihBitis = DateTime.Today;
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged(nameof(TarihBitis)); } }
        private string _siparisNo = "";
        public string SiparisNo { get => _siparisNo; set { _siparisNo = value; OnPropertyChanged(nameof(SiparisNo)); } }

        // ── Müşteri autocomplete ──
        private List<MusteriDisplayItem> _allMusteriList = new();
        /// <summary>
        /// The bound subset of _allMusteriList, the master list of every loaded customer, holding
        /// the entries that match MusteriArama.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; } = new();
        /// <summary>
        /// Set while code, not the user, changes the search text or selection, so FiltreleMusteri
        /// returns early and the bound list is not narrowed mid-update.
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
                // Choosing a customer copies its DisplayText into the search box; the flag stops
                // that write from filtering the list down to the chosen entry.
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    MusteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
            }
        }
        private string _musteriArama;
        public string MusteriArama
        {
            get => _musteriArama;
            // Equal values return early, so rebinding the same text does not rebuild MusteriList.
            set { if (_musteriArama == value) return; _musteriArama = value; OnPropertyChanged(nameof(MusteriArama)); FiltreleMusteri(); }
        }

        // ── Grid ──
        public ObservableCollection<BekleyenSiparisSatiri> Siparisler { get; set; } = new();

        private int _toplamKayit;
        public int ToplamKayit { get => _toplamKayit; set { _toplamKayit = value; OnPropertyChanged(nameof(ToplamKayit)); } }

        /// <summary>
        /// Declares its own field and property, hiding the base StatusMessage; every assignment in
        /// this class goes here, while base-class code writes the base one.
        /// </summary>
        private string _statusMessage = "Hazır";
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); } }

        /// <summary>
        /// This view model's own busy flag, used by ListeleAsync as a reentrancy guard; the base
        /// IsBusy is not touched here.
        /// </summary>
        private bool _yukleniyor;
        public bool Yukleniyor { get => _yukleniyor; set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); } }

        // ── Commands ──
        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }

        // ── Constructor ──
        public BekleyenSiparislerViewModel()
        {
            // ListeleCommand wraps the async query in a lambda; the other four commands call
            // synchronous methods directly.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            ExportPdfCommand = new RelayCommand(ExportPdf);
        }

        /// <summary>
        /// Column headers, in the same order as the cells built by ExportSatirlari; both must stay
        /// twelve long and aligned.
        /// </summary>
        private static readonly string[] _basliklar = {
            "Sipariş No", "Belge No", "Tarih", "Müşteri Kodu", "Müşteri Ünvanı", "Stok Kodu", "Stok Adı",
            "Sipariş Miktar", "Sevk Edilen", "Kalan", "Birim", "Termin Tarihi"
        };
        /// <summary>
        /// Marks the numeric columns for the PDF export: order quantity, shipped and remaining
        /// (indices 7 to 9).
        /// </summary>
        private static readonly bool[] _sayisal = {
            false,false,false,false,false,false,false,true,true,true,false,false
        };

        /// <summary>
        /// Builds one cell array per row from the current Siparisler contents; dates become
        /// dd.MM.yyyy strings, and a missing date stays null.
        /// </summary>
        private List<object[]> ExportSatirlari() => Siparisler.Select(s => new object[] {
            s.SiparisNo, s.BelgeNo, s.Tarih?.ToString("dd.MM.yyyy"), s.MusteriKodu, s.MusteriUnvan,
            s.StokKodu, s.StokAdi, s.Miktar, s.SevkEdilen, s.Kalan, s.Birim, s.TerminTarihi?.ToString("dd.MM.yyyy")
        }).ToList();

        public ICommand ExportExcelCommand { get; }
        public ICommand ExportPdfCommand { get; }

        private void ExportExcel()
        {
            try
            {
                // An empty grid exits with a message before any dialog is shown.
                if (Siparisler.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                // Only the PDF export receives the numeric-column flags; a null path leaves the
                // status text unchanged.
                var yol = IXVONOR.WPF.Helpers.RaporExporter.ExcelDialogKaydet("BekleyenSiparisler", _basliklar, ExportSatirlari());
                if (yol != null) StatusMessage = $"Excel'e aktarıldı: {yol}";
            }
            catch (Exception ex) { StatusMessage = $"Excel export hatası: {ex.Message}"; }
        }

        private void ExportPdf()
        {
            try
            {
                if (Siparisler.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                var yol = IXVONOR.WPF.Helpers.RaporExporter.PdfDialogKaydet("BekleyenSiparisler", "BEKLEYEN SİPARİŞLER",
                    _basliklar, ExportSatirlari(), _sayisal);
                if (yol != null) StatusMessage = $"PDF'e aktarıldı: {yol}";
            }
            catch (Exception ex) { StatusMessage = $"PDF export hatası: {ex.Message}"; }
        }

        // ── Load ──
        public override async Task LoadAsync()
        {
            // Runs synchronously before the first query, so the customer list is filled when the
            // grid loads.
            LoadMusteriList();
            await ListeleAsync();
        }

        // ── Filtre komutları ──
        private void MusteriTemizle()
        {
            // The flag stays set through both writes, so neither setter filters, and clearing
            // SeciliMusteri skips the search-text copy because the value is null. The final
            // FiltreleMusteri call, with an empty search, restores the full customer list.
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
            // Resets every filter to its initial value but does not requery; the user still has to
            // run ListeleCommand.
            TarihBaslangic = DateTime.Today.AddYears(-1);
            TarihBitis = DateTime.Today;
            SiparisNo = "";
            MusteriTemizle();
        }

        // ── Müşteri autocomplete ──
        private void LoadMusteriList()
        {
            // Any failure, such as a bad connection or a missing view, is swallowed and leaves
            // both customer lists as they were.
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;
                // Falls back to company 126 when the session has none; ListeleAsync uses the same
                // fallback.
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                var list = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    // The company number is formatted into the view name, since table names cannot
                    // be SQL parameters; ordering by UNVAN gives an alphabetical list.
                    using (var cmd = new SqlCommand($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN", conn))
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read())
                            list.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(dr["LOGICALREF"]),
                                Kodu = dr["KODU"]?.ToString(),
                                Unvan = dr["UNVAN"]?.ToString()
                            });
                }

                // The master list is replaced first, then the bound collection is refilled item by
                // item so bindings see the new entries.
                _allMusteriList = list;
                MusteriList.Clear();
                foreach (var item in list) MusteriList.Add(item);
            }
            catch (Exception) { /* sessiz */ }
        }

        private void FiltreleMusteri()
        {
            // Returns without touching MusteriList while the flag is set, which lets programmatic
            // updates leave the list alone.
            if (_isFilteringMusteri || _allMusteriList == null) return;
            // The search is a trimmed, lower-cased substring match against code or title, e.g.
            // 'ab' matches code 'XAB01' or title 'Abc'; ToLower uses the current culture.
            var arama = MusteriArama?.Trim().ToLower();

            IEnumerable<MusteriDisplayItem> filtered;
            if (string.IsNullOrWhiteSpace(arama))
                filtered = _allMusteriList;
            else
                filtered = _allMusteriList.Where(m =>
                    (m.Kodu ?? "").ToLower().Contains(arama) ||
                    (m.Unvan ?? "").ToLower().Contains(arama));

            MusteriList.Clear();
            foreach (var item in filtered) MusteriList.Add(item);
        }

        // ── Listele ──
        private async Task ListeleAsync()
        {
            // A second click while a query is running is ignored.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "Siparişler yükleniyor...";

            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var donem = CurrentUserSession.SeciliDonemNo ?? "01";
                // Normalises the period to two digits for the table names: '1' becomes '01', '12'
                // stays '12', and a non-numeric value falls back to '01'.
                donem = int.TryParse(donem, out var dm) ? dm.ToString("00") : "01";

                // Filters by the selected customer's code, not by whatever text is typed in the
                // search box; with no selection, no customer filter applies.
                var musteriKodu = (_seciliMusteri?.Kodu ?? "").Trim();
                var siparisNo = (SiparisNo ?? "").Trim();
                var bas = TarihBaslangic.Date;
                // Inclusive end of day: the last tick before the midnight after TarihBitis, so
                // orders dated at any time on the end date are included.
                var bit = TarihBitis.Date.AddDays(1).AddTicks(-1);

                // The database work runs on a thread-pool thread; the code after the await updates
                // the bound collection back on the calling context.
                var items = await Task.Run(() =>
                {
                    var list = new List<BekleyenSiparisSatiri>();

                    // LOGO orijinal sorgu — durum kriteri yok, CLOSED = 0 / AMOUNT > SHIPPEDAMOUNT
                    var sql = $@"
                        SELECT FM.FICHENO, FM.DOCODE, FM.DATE_, M.CODE, M.DEFINITION_,
                               S.CODE AS STOCKCODE, S.NAME AS STOCKNAME, SH.AMOUNT, ANB.NAME AS UNITNAME,
                               SH.DUEDATE, SH.SHIPPEDAMOUNT, SHIPPEDAMOUNT_UNIT = SH.SHIPPEDAMOUNT * SH.UINFO2
                        FROM LG_{firmaNo}_{donem}_ORFICHE FM, LG_{firmaNo}_CLCARD M, LG_{firmaNo}_{donem}_ORFLINE SH, LG_{firmaNo}_ITEMS S, LG_{firmaNo}_UNITSETL ANB
                        WHERE FM.LOGICALREF = SH.ORDFICHEREF AND SH.STOCKREF = S.LOGICALREF AND M.LOGICALREF = FM.CLIENTREF AND SH.UOMREF = ANB.LOGICALREF
                          AND SH.AMOUNT > SH.SHIPPEDAMOUNT AND SH.CLOSED = 0 AND M.SPECODE <> 'LAB' AND FM.TRCODE = 1 AND FM.BRANCH IN (4,5)
                          AND FM.DATE_ BETWEEN @Bas AND @Bit";

                    // Each optional filter is appended only when it has a value, and the matching
                    // parameter is added below under the same test, so the SQL text and the
                    // parameters stay in step.
                    if (!string.IsNullOrWhiteSpace(musteriKodu))
                        sql += " AND M.CODE = @MusteriKodu";
                    if (!string.IsNullOrWhiteSpace(siparisNo))
                        sql += " AND FM.FICHENO = @SiparisNo";

                    sql += " ORDER BY FM.DATE_ DESC";

                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@Bas", bas);
                            // Typed as DateTime2 because a SQL datetime parameter would round the
                            // final tick up to the next midnight and pull in the next day's
                            // orders.
                            cmd.Parameters.Add("@Bit", SqlDbType.DateTime2).Value = bit;
                            if (!string.IsNullOrWhiteSpace(musteriKodu))
                                cmd.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                            if (!string.IsNullOrWhiteSpace(siparisNo))
                                cmd.Parameters.AddWithValue("@SiparisNo", siparisNo);

                            using (var dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    // Null quantities read as 0 and null dates as null, so one
                                    // incomplete row does not abort the whole list.
                                    var amt = dr["AMOUNT"] != DBNull.Value ? Convert.ToDouble(dr["AMOUNT"]) : 0;
                                    var shipped = dr["SHIPPEDAMOUNT"] != DBNull.Value ? Convert.ToDouble(dr["SHIPPEDAMOUNT"]) : 0;
                                    list.Add(new BekleyenSiparisSatiri
                                    {
                                        SiparisNo = dr["FICHENO"]?.ToString(),
                                        BelgeNo = dr["DOCODE"]?.ToString(),
                                        Tarih = dr["DATE_"] != DBNull.Value ? Convert.ToDateTime(dr["DATE_"]) : null,
                                        MusteriKodu = dr["CODE"]?.ToString(),
                                        MusteriUnvan = dr["DEFINITION_"]?.ToString(),
                                        StokKodu = dr["STOCKCODE"]?.ToString(),
                                        StokAdi = dr["STOCKNAME"]?.ToString(),
                                        Miktar = amt,
                                        Birim = dr["UNITNAME"]?.ToString(),
                                        TerminTarihi = dr["DUEDATE"] != DBNull.Value ? Convert.ToDateTime(dr["DUEDATE"]) : null,
                                        SevkEdilen = shipped,
                                        SevkEdilenBirim = dr["SHIPPEDAMOUNT_UNIT"] != DBNull.Value ? Convert.ToDouble(dr["SHIPPEDAMOUNT_UNIT"]) : 0
                                    });
                                }
                            }
                        }
                    }
                    return list;
                });

                // The grid is replaced only after the query succeeds; on an exception the previous
                // rows and ToplamKayit stay.
                Siparisler.Clear();
                foreach (var item in items) Siparisler.Add(item);
                ToplamKayit = items.Count;
                StatusMessage = $"{items.Count} bekleyen sipariş satırı listelendi.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                Yukleniyor = false;
            }
        }
    }

    // ── Satır modeli ──
    public class BekleyenSiparisSatiri
    {
        public string SiparisNo { get; set; }
        public string BelgeNo { get; set; }
        public DateTime? Tarih { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public DateTime? TerminTarihi { get; set; }
        public double SevkEdilen { get; set; }
        public double SevkEdilenBirim { get; set; }
        /// <summary>
        /// Computed from the two stored quantities, e.g. ordered 100 and shipped 40 gives 60. The
        /// query only returns lines whose order quantity exceeds the shipped amount, so listed rows
        /// are positive.
        /// </summary>
        public double Kalan => Miktar - SevkEdilen;
    }
}
