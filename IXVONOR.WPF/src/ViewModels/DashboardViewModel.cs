/*
 * Builds the data behind a dashboard: movement counts, a breakdown by document type, the five
 * busiest stock items, a per-warehouse breakdown and the ten latest movements, all for a date
 * range the user picks. A date-filter button sets the range fields, marks itself selected and
 * calls LoadAsync. LoadAsync takes a one-slot lock and runs LoadDashboardData on a worker thread.
 * LoadDashboardData runs raw SQL through one shared context, filtered by the selected company and
 * the range, and turns raw row classes into display classes whose computed text properties the
 * view binds to. The remaining classes are row and display shapes for pickers and grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Data.SqlClient;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Services;
using System.IO;
using System.Configuration;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Nothing is loaded when the view model is built. Figures appear only after LoadAsync runs,
    /// either when called from outside or when a date-filter button is pressed.
    /// </summary>
    public class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// One context serves every query. The lock below keeps two loads from using it at the same
        /// time.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorHareketler> _repository;
        /// <summary>
        /// A semaphore with one slot makes loads run one after another. A second filter click while
        /// a load is in progress waits for the first load to finish, then reloads with whatever
        /// range the fields hold at that point.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _loadLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Only the join queries in LoadDashboardData use this, to pick the stock and warehouse
        /// views that belong to the active company.
        /// </summary>
        private string GetViewName(string baseViewName)
        {
            var firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo;
            // Company-specific views carry the company number as a suffix. For example, company 5
            // turns VIEW_IXVONOR_STOKLAR into VIEW_IXVONOR_STOKLAR_5. With no company selected,
            // the bare name is used.
            return firmaNo.HasValue ? $"{baseViewName}_{firmaNo.Value}" : baseViewName;
        }

        /// <summary>
        /// These four counters hold totals for the selected date range, whatever it is, not only
        /// for the current day. They are written from the worker thread inside LoadDashboardData.
        /// </summary>
        private int _bugunGiris;
        private int _bugunCikis;
        private int _toplamHareket;
        private int _aktifStokSayisi;
        private List<TopProductDto> _topProducts;
        private List<DepoDistributionDto> _depoDistribution;
        private List<DashboardHareketDto> _sonHareketler;
        private System.Collections.ObjectModel.ObservableCollection<TarihFiltre> _tarihFiltreleri;
        /// <summary>
        /// This start bound, together with _bitisTarihi, forms an inclusive range.
        /// LoadDashboardData reads both when it builds its date filter.
        /// </summary>
        private DateTime _baslangicTarihi;

        public int BugunGiris
        {
            get => _bugunGiris;
            set
            {
                _bugunGiris = value;
                OnPropertyChanged(nameof(BugunGiris));
            }
        }

        public int BugunCikis
        {
            get => _bugunCikis;
            set
            {
                _bugunCikis = value;
                OnPropertyChanged(nameof(BugunCikis));
            }
        }

        public int ToplamHareket
        {
            get => _toplamHareket;
            set
            {
                _toplamHareket = value;
                OnPropertyChanged(nameof(ToplamHareket));
            }
        }

        public int AktifStokSayisi
        {
            get => _aktifStokSayisi;
            set
            {
                _aktifStokSayisi = value;
                OnPropertyChanged(nameof(AktifStokSayisi));
            }
        }

        public List<TopProductDto> TopProducts
        {
            get => _topProducts;
            set
            {
                _topProducts = value;
                OnPropertyChanged(nameof(TopProducts));
            }
        }

        public List<DepoDistributionDto> DepoDistribution
        {
            get => _depoDistribution;
            set
            {
                _depoDistribution = value;
                OnPropertyChanged(nameof(DepoDistribution));
            }
        }

        /// <summary>
        /// This is a plain auto-property and raises no change notice by itself. LoadDashboardData
        /// therefore swaps in a new dictionary and raises the notice by hand.
        /// </summary>
        public Dictionary<string, int> EvrakTipiDagilimi { get; set; }

        public List<DashboardHareketDto> SonHareketler
        {
            get => _sonHareketler;
            set
            {
                _sonHareketler = value;
                OnPropertyChanged(nameof(SonHareketler));
            }
        }

        /// <summary>
        /// The inclusive end of the range. Most filters set it to the last tick of the current day.
        /// </summary>
        private DateTime _bitisTarihi;

        /// <summary>
        /// These are the date-filter buttons. Each entry carries its own command and selection
        /// state, and SetTarihFiltre finds the entry to highlight by comparing labels.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<TarihFiltre> TarihFiltreleri
        {
            get => _tarihFiltreleri;
            set { _tarihFiltreleri = value; OnPropertyChanged(nameof(TarihFiltreleri)); }
        }

        /// <summary>
        /// Reads the connection string and creates the context. It also sends the context's SQL log
        /// to a file, fills every collection so bindings never see null, and sets the range to
        /// today.
        /// </summary>
        public DashboardViewModel()
        {
            // If the config has no entry under this name, the indexer returns null and reading
            // ConnectionString throws, so the view model cannot be built.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            var logDir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs");
            if (!System.IO.Directory.Exists(logDir))
            {
                System.IO.Directory.CreateDirectory(logDir);
            }
            var logFile = System.IO.Path.Combine(logDir, "ef_sql.log");
            // Each logged SQL fragment is appended to Logs/ef_sql.log under the application
            // folder. Write errors are swallowed so that a locked or unwritable file never makes a
            // query fail.
            _context.Database.Log = (s) => { try { System.IO.File.AppendAllText(logFile, s); } catch {} };
            _repository = new GenericRepository<IxvonorHareketler>(_context);
            EvrakTipiDagilimi = new Dictionary<string, int>();
            SonHareketler = new List<DashboardHareketDto>();
            TopProducts = new List<TopProductDto>();
            DepoDistribution = new List<DepoDistributionDto>();
            TarihFiltreleri = new System.Collections.ObjectModel.ObservableCollection<TarihFiltre>();

            _baslangicTarihi = DateTime.Today;
            // The range ends one tick before tomorrow, which is 23:59:59.9999999 today. This
            // matches the Bugün entry below, which is the only one created as selected.
            _bitisTarihi = DateTime.Today.AddDays(1).AddTicks(-1);

            // The code passed to SetTarihFiltre picks the rule. 0, 7, -1 and -2 mean today, this
            // week, this month and this year; any other value is a number of days back from today.
            TarihFiltreleri.Add(new TarihFiltre { IsSelected = true, Label = "Bugün", Icon = "CalendarToday", Command = new RelayCommand(() => SetTarihFiltre(0)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "Bu Hafta", Icon = "CalendarWeek", Command = new RelayCommand(() => SetTarihFiltre(7)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "15 Gün", Icon = "Calendar", Command = new RelayCommand(() => SetTarihFiltre(15)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "30 Gün", Icon = "CalendarMonth", Command = new RelayCommand(() => SetTarihFiltre(30)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "Bu Ay", Icon = "CalendarRange", Command = new RelayCommand(() => SetTarihFiltre(-1)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "3 Ay", Icon = "CalendarMultiple", Command = new RelayCommand(() => SetTarihFiltre(90)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "6 Ay", Icon = "CalendarMultiple", Command = new RelayCommand(() => SetTarihFiltre(180)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "9 Ay", Icon = "CalendarMultiple", Command = new RelayCommand(() => SetTarihFiltre(270)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "12 Ay", Icon = "CalendarMultiple", Command = new RelayCommand(() => SetTarihFiltre(365)) });
            TarihFiltreleri.Add(new TarihFiltre { Label = "Bu Yıl", Icon = "CalendarStar", Command = new RelayCommand(() => SetTarihFiltre(-2)) });
        }

        /// <summary>
        /// Turns a filter code into start and end bounds, moves the highlight to the matching
        /// button and reloads. The method is async void because it is called from a command.
        /// </summary>
        private async void SetTarihFiltre(int gun)
        {
            var bugün = DateTime.Today;
            
            if (gun == 0) // Bugün
            {
                _baslangicTarihi = bugün;
                _bitisTarihi = bugün.AddDays(1).AddTicks(-1);
            }
            else if (gun == 7) // Bu Hafta
            {
                // DayOfWeek counts from Sunday = 0. For a Wednesday (3) the step back is 2 days,
                // landing on Monday. For Sunday (0) it is 6 days, so a week always starts on
                // Monday and runs to the end of today.
                int diff = (int)bugün.DayOfWeek;
                int gerigiden = diff == 0 ? 6 : diff - 1; // Pazartesi = 0
                _baslangicTarihi = bugün.AddDays(-gerigiden);
                _bitisTarihi = bugün.AddDays(1).AddTicks(-1);
            }
            else if (gun == -1) // Bu Ay
            {
                // Unlike the other rules, this range reaches past today to the last tick of the
                // month. For example, midway through a 30-day month it still ends at the 30th,
                // 23:59:59.9999999.
                _baslangicTarihi = new DateTime(bugün.Year, bugün.Month, 1);
                _bitisTarihi = _baslangicTarihi.AddMonths(1).AddTicks(-1);
            }
            else if (gun == -2) // Bu Yıl
            {
                _baslangicTarihi = new DateTime(bugün.Year, 1, 1);
                // The year ends at whole-second precision. The date filter is written to seconds
                // anyway, so it becomes the same 23:59:59 bound as the other rules.
                _bitisTarihi = new DateTime(bugün.Year, 12, 31, 23, 59, 59);
            }
            else // Son n gün
            {
                // The start is today minus n days at midnight and the end is the close of today.
                // For 30, that includes 31 calendar days: the 30 before today plus today.
                _baslangicTarihi = bugün.AddDays(-gun);
                _bitisTarihi = bugün.AddDays(1).AddTicks(-1);
            }
            
            // Eski seçimi kaldır, seçimi güncelle
            foreach (var f in TarihFiltreleri) f.IsSelected = false;
            // Maps the code back to the button label and must match the labels built in the
            // constructor. 15 and 30 reach the $"{gun} Gün" branch and give "15 Gün" and "30 Gün".
            // A code with no matching label leaves every button unselected.
            string targetLabel = gun == 0 ? "Bugün" : gun == 7 ? "Bu Hafta" : gun == -1 ? "Bu Ay" : gun == -2 ? "Bu Yıl"
                : gun == 90 ? "3 Ay" : gun == 180 ? "6 Ay" : gun == 270 ? "9 Ay" : gun == 365 ? "12 Ay" : $"{gun} Gün";
            var hedef = TarihFiltreleri.FirstOrDefault(f => f.Label == targetLabel);
            if (hedef != null) hedef.IsSelected = true;

            // The new bounds are already in the fields when this runs. LoadAsync does not read
            // them itself; LoadDashboardData reads them later on the worker thread.
            await LoadAsync();
        }

        /// <summary>
        /// Shows busy state and a status text around one full data load. A SQL error and any other
        /// error each end up as a message rather than an exception, so the async void caller gets
        /// nothing thrown back.
        /// </summary>
        public override async Task LoadAsync()
        {
            // The busy flag and status are set only after the lock is taken. A queued load does
            // not overwrite the messages of the load that is running.
            await _loadLock.WaitAsync();
            IsBusy = true;
            StatusMessage = "Dashboard yükleniyor...";
            try
            {
                // All queries block, so they run on a pool thread to keep the UI responsive.
                // Exceptions from inside come back through the await to the catch blocks below.
                await Task.Run(() => LoadDashboardData());
                StatusMessage = "Dashboard güncellendi";
            }
            catch (SqlException ex)
            {
                StatusMessage = "Veritabanı bağlantı hatası: " + ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // This runs on success and on failure. The lock is always released, so one failed
                // load does not block later ones.
                IsBusy = false;
                _loadLock.Release();
            }
        }

        /// <summary>
        /// Runs every dashboard query against the current company and date range and stores each
        /// result in its bound property. Counts that return no row become 0 through FirstOrDefault.
        /// </summary>
        private void LoadDashboardData()
        {
            var firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo;
            // With no company selected, the filter is empty and all companies' rows are counted.
            string firmaFilter = firmaNo.HasValue ? $"AND FIRMANO = {firmaNo.Value}" : "";
            // The dates are written as literal strings in yyyy-MM-ddTHH:mm:ss form with the
            // invariant culture, a layout the server reads the same way under any date order.
            string dateFilter = string.Format(System.Globalization.CultureInfo.InvariantCulture, "AND TARIH >= '{0:yyyy-MM-ddTHH:mm:ss}' AND TARIH <= '{1:yyyy-MM-ddTHH:mm:ss}'", _baslangicTarihi, _bitisTarihi);

            // Entries and exits are told apart by the G and C flag. Rows whose SILINIDIMI is not 0
            // are left out of every query in this method.
            BugunGiris = _context.Database.SqlQuery<int>($"SELECT COUNT(*) FROM IXVONOR_HAREKETLER WHERE GIRISCIKISTIPI = 'G' AND SILINIDIMI = 0 {firmaFilter} {dateFilter}").FirstOrDefault();
            BugunCikis = _context.Database.SqlQuery<int>($"SELECT COUNT(*) FROM IXVONOR_HAREKETLER WHERE GIRISCIKISTIPI = 'C' AND SILINIDIMI = 0 {firmaFilter} {dateFilter}").FirstOrDefault();
            ToplamHareket = _context.Database.SqlQuery<int>($"SELECT COUNT(*) FROM IXVONOR_HAREKETLER WHERE SILINIDIMI = 0 {firmaFilter} {dateFilter}").FirstOrDefault();
            // Counts different stock IDs that have at least one movement in the range, not the
            // number of movements.
            AktifStokSayisi = _context.Database.SqlQuery<int>($"SELECT COUNT(DISTINCT STOKID) FROM IXVONOR_HAREKETLER WHERE SILINIDIMI = 0 {firmaFilter} {dateFilter}").FirstOrDefault();

            // The column aliases EvrakTipi and Adet must match the property names of
            // EvrakDagilimRow, because the rows are filled by name.
            var rawEvrakList = _context.Database.SqlQuery<EvrakDagilimRow>($@"
                SELECT EVRAKTIPI as EvrakTipi, COUNT(*) as Adet 
                FROM IXVONOR_HAREKETLER 
                WHERE SILINIDIMI = 0 {firmaFilter} {dateFilter}
                GROUP BY EVRAKTIPI
            ").ToList();

            // The old dictionary is emptied first and then replaced by a new one. A binding still
            // holding the old instance sees it empty and then receives the new one through the
            // notice below.
            EvrakTipiDagilimi.Clear();
            var yeniDagilim = new Dictionary<string, int>();
            foreach (var item in rawEvrakList)
            {
                // The stored integer is cast to the enum and its name becomes the key. A number
                // with no enum member gives its digits as the key, and rows equal to Yok are
                // dropped.
                var evrakTipi = (NorveliaVeLogoEvrakTipi)item.EvrakTipi;
                if (evrakTipi != NorveliaVeLogoEvrakTipi.Yok)
                {
                    yeniDagilim[evrakTipi.ToString()] = item.Adet;
                }
            }
            EvrakTipiDagilimi = yeniDagilim;
            OnPropertyChanged(nameof(EvrakTipiDagilimi));
            
            // Top Products
            var topProductsRaw = _context.Database.SqlQuery<TopProductRawDto>($@"
                SELECT TOP 5 h.STOKID as StokId, s.STOKKODU as StokKodu, s.STOKADI as StokAdi, COUNT(*) as Adet, SUM(h.MIKTAR) as ToplamMiktar
                FROM IXVONOR_HAREKETLER h
                INNER JOIN {GetViewName("VIEW_IXVONOR_STOKLAR")} s ON h.STOKID = s.LOGICALREF
                WHERE h.SILINIDIMI = 0 {firmaFilter} {dateFilter}
                GROUP BY h.STOKID, s.STOKKODU, s.STOKADI
                ORDER BY Adet DESC
            ").ToList();

            // The top five stock items by movement count are joined to the company's stock view,
            // so movements whose stock is missing from the view are not counted. Each bar is
            // scaled against the largest count: counts 40, 30 and 10 give 100, 75 and 25. The
            // fallback of 1 only matters for an empty list, where no division happens.
            int maxProdAdet = topProductsRaw.Any() ? topProductsRaw.Max(p => p.Adet) : 1;
            TopProducts = topProductsRaw.Select(p => new TopProductDto
            {
                StokId = p.StokId,
                StokKodu = p.StokKodu,
                StokAdi = p.StokAdi,
                Adet = p.Adet,
                ToplamMiktar = p.ToplamMiktar,
                MiktarPercentage = p.Adet * 100.0 / maxProdAdet
            }).ToList();

            // Depo Distribution
            var depoDistRaw = _context.Database.SqlQuery<DepoDistributionRawDto>($@"
                SELECT h.DEPOID as DepoId, d.DEPONO as DepoNo, d.DEPOADI as DepoAdi, COUNT(*) as Adet
                FROM IXVONOR_HAREKETLER h
                INNER JOIN {GetViewName("VIEW_IXVONOR_DEPOLAR")} d ON h.DEPOID = d.LOGICALREF
                WHERE h.SILINIDIMI = 0 {firmaFilter} {dateFilter}
                GROUP BY h.DEPOID, d.DEPONO, d.DEPOADI
                ORDER BY Adet DESC
            ").ToList();

            // Warehouses are scaled the same way against the busiest one. The inner join drops
            // movements whose warehouse is not in the company's warehouse view, and the list has
            // no row limit.
            int maxDepoAdet = depoDistRaw.Any() ? depoDistRaw.Max(d => d.Adet) : 1;
            DepoDistribution = depoDistRaw.Select(d => new DepoDistributionDto
            {
                DepoId = d.DepoId,
                DepoNo = d.DepoNo,
                DepoAdi = d.DepoAdi,
                Adet = d.Adet,
                MiktarPercentage = d.Adet * 100.0 / maxDepoAdet
            }).ToList();

            // Recent Movements
            var sonHareketlerRaw = _context.Database.SqlQuery<DashboardHareketRawDto>($@"
                SELECT TOP 10 h.TARIH as Tarih, h.MIKTAR as Miktar, h.GIRISCIKISTIPI as GirisCikisTipi, h.EVRAKTIPI as EvrakTipi, s.STOKKODU as StokKodu, s.STOKADI as StokAdi
                FROM IXVONOR_HAREKETLER h
                LEFT JOIN {GetViewName("VIEW_IXVONOR_STOKLAR")} s ON h.STOKID = s.LOGICALREF
                WHERE h.SILINIDIMI = 0 {firmaFilter} {dateFilter}
                ORDER BY h.TARIH DESC
            ").ToList();

            // Shows the ten latest movements by date. The left join keeps movements with no stock
            // match, and their null code and name are replaced with placeholder texts. The
            // document type is shown as the enum name, or as digits when the number has no member.
            SonHareketler = sonHareketlerRaw.Select(m => new DashboardHareketDto
            {
                Tarih = m.Tarih,
                Miktar = m.Miktar,
                GirisCikisTipi = m.GirisCikisTipi,
                EvrakTipi = ((NorveliaVeLogoEvrakTipi)m.EvrakTipi).ToString(),
                StokKodu = m.StokKodu ?? "Bilinmeyen",
                StokAdi = m.StokAdi ?? "Bilinmeyen Stok"
            }).ToList();
        }
    }

    /// <summary>
    /// One row of the document-type grouping. It is filled by matching the SQL aliases to these
    /// property names.
    /// </summary>
    public class EvrakDagilimRow
    {
        public int EvrakTipi { get; set; }
        public int Adet { get; set; }
    }

    /// <summary>
    /// The raw shape of a top-product row. ToplamMiktar holds the SUM of MIKTAR for that stock
    /// within the range.
    /// </summary>
    public class TopProductRawDto
    {
        public int StokId { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public int Adet { get; set; }
        public double ToplamMiktar { get; set; }
    }

    /// <summary>
    /// The display form of a top product. MiktarPercentage ranges from 0 to 100, relative to the
    /// busiest item in the same result.
    /// </summary>
    public class TopProductDto
    {
        public int StokId { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public int Adet { get; set; }
        public double ToplamMiktar { get; set; }
        public double MiktarPercentage { get; set; }

        public string DisplayText => $"{StokKodu} - {StokAdi}";
        /// <summary>
        /// N2 formats the total with two decimals, using the separators of the current culture.
        /// </summary>
        public string CountText => $"{Adet} İşlem ({ToplamMiktar:N2} Adet)";
    }

    /// <summary>
    /// The raw warehouse row. DepoNo is a short, matching the DEPONO column the query returns.
    /// </summary>
    public class DepoDistributionRawDto
    {
        public int DepoId { get; set; }
        public short DepoNo { get; set; }
        public string DepoAdi { get; set; }
        public int Adet { get; set; }
    }

    /// <summary>
    /// The display form of a warehouse. MiktarPercentage is based on movement counts, not
    /// quantities, and is relative to the busiest warehouse.
    /// </summary>
    public class DepoDistributionDto
    {
        public int DepoId { get; set; }
        public short DepoNo { get; set; }
        public string DepoAdi { get; set; }
        public int Adet { get; set; }
        public double MiktarPercentage { get; set; }

        public string DisplayText => $"{DepoNo} - {DepoAdi}";
        public string CountText => $"{Adet} İşlem";
    }

    /// <summary>
    /// The raw recent-movement row. StokKodu and StokAdi may be null because of the left join.
    /// </summary>
    public class DashboardHareketRawDto
    {
        public DateTime Tarih { get; set; }
        public double Miktar { get; set; }
        public string GirisCikisTipi { get; set; }
        public int EvrakTipi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
    }

    /// <summary>
    /// The display form of a recent movement. EvrakTipi is already converted to text here.
    /// </summary>
    public class DashboardHareketDto
    {
        public DateTime Tarih { get; set; }
        public double Miktar { get; set; }
        public string GirisCikisTipi { get; set; }
        public string EvrakTipi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }

        /// <summary>
        /// Only "G" shows as an entry. Every other value, including null, shows as an exit.
        /// </summary>
        public string GirisCikisText => GirisCikisTipi == "G" ? "Giriş" : "Çıkış";
        public string DisplayText => $"{StokKodu} - {StokAdi}";
    }

    /// <summary>
    /// A date-filter button. It is selectable and exposes its colours as strings, so the view can
    /// style it from bindings alone.
    /// </summary>
    public class TarihFiltre : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public string Label { get; set; }
        public string Icon { get; set; }
        public System.Windows.Input.ICommand Command { get; set; }

        /// <summary>
        /// Changing the selection also raises notices for the three colour properties. They are
        /// computed from IsSelected and have no setters of their own to raise them.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(ButtonBackground));
                OnPropertyChanged(nameof(ButtonBorder));
                OnPropertyChanged(nameof(ButtonForeground));
            }
        }

        /// <summary>
        /// Hex colour strings are used for the selected and unselected states.
        /// </summary>
        public string ButtonBackground => IsSelected ? "#1976D2" : "#F3F4F6";
        public string ButtonBorder => IsSelected ? "#1976D2" : "#D1D5DB";
        public string ButtonForeground => IsSelected ? "White" : "#4B5563";
    }

    // ========== Picker DTOs ==========
    public class StokDto
    {
        /// <summary>
        /// Each Column attribute names the database column a property corresponds to. DisplayText
        /// combines the code and the name for picker lists.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("LOGICALREF")]
        public int LogicalRef { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("STOKKODU")]
        public string StokKodu { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("STOKADI")]
        public string StokAdi { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("GRUPKODU")]
        public string GrupKodu { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("KOD1")] public string Kod1 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("KOD2")] public string Kod2 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("KOD3")] public string Kod3 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("KOD4")] public string Kod4 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("KOD5")] public string Kod5 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("YETKIKODU")] public string YetkiKodu { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("BIRIM1")] public string Birim1 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("BIRIM2")] public string Birim2 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("BIRIM3")] public string Birim3 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("BIRIM4")] public string Birim4 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAY1")] public double Pay1 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAYDA1")] public double Payda1 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAY2")] public double Pay2 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAYDA2")] public double Payda2 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAY3")] public double Pay3 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAYDA3")] public double Payda3 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAY4")] public double Pay4 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAYDA4")] public double Payda4 { get; set; }
        public string DisplayText => $"{StokKodu} - {StokAdi}";
    }

    /// <summary>
    /// A customer row for pickers. The attributes name the database columns, and DisplayText pairs
    /// the code with the title.
    /// </summary>
    public class MusteriDisplayItem
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("LOGICALREF")]
        public int LogicalRef { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("KODU")]
        public string Kodu { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("TELEFON")]
        public string Telefon { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("IL")]
        public string Il { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("ULKE")]
        public string Ulke { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("UNVAN")]
        public string Unvan { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("TIPI")]
        public string Tipi { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("OZELKOD1")]
        public string OzelKod1 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("OZELKOD2")]
        public string OzelKod2 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("OZELKOD3")]
        public string OzelKod3 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("OZELKOD4")]
        public string OzelKod4 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("OZELKOD5")]
        public string OzelKod5 { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("ACIKLAMA")]
        public string Aciklama { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("ADRES")]
        public string Adres { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("ILCE")]
        public string Ilce { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("VERGIDAIRESI")]
        public string VergiDairesi { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("VERGI_NUMARASI")]
        public string VergiNumarasi { get; set; }
        public string DisplayText => $"{Kodu} - {Unvan}";
    }

    /// <summary>
    /// A warehouse row for pickers, shown as number and name.
    /// </summary>
    public class DepoDto
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("LOGICALREF")]
        public int LogicalRef { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("DEPONO")]
        public short DepoNo { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("DEPOADI")]
        public string DepoAdi { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("TIPI")]
        public string Tipi { get; set; }
        public string DisplayText => $"{DepoNo} - {DepoAdi}";
    }

    /// <summary>
    /// One unit of a stock item. The picker shows only the unit code through DisplayText.
    /// </summary>
    public class StokBirimDto
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("LOGICALREF")]
        public int LogicalRef { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("STOKID")]
        public int StokId { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("STOKKODU")]
        public string StokKodu { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("STOKADI")]
        public string StokAdi { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("BIRIMKODU")]
        public string BirimKodu { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAY")]
        public double Pay { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("PAYDA")]
        public double Payda { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("SIRANO")]
        public int SiraNo { get; set; }
        public string DisplayText => BirimKodu;
    }

    /// <summary>
    /// A selectable picker entry. Each setter raises a change notice even when the value is
    /// unchanged.
    /// </summary>
    public class SezonDisplayItem : System.ComponentModel.INotifyPropertyChanged
    {
        private int _logicalRef;
        private string _displayText;
        private bool _isSelected;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public int LogicalRef
        {
            get => _logicalRef;
            set { _logicalRef = value; OnPropertyChanged(nameof(LogicalRef)); }
        }
        public string DisplayText
        {
            get => _displayText;
            set { _displayText = value; OnPropertyChanged(nameof(DisplayText)); }
        }
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
    }

    /// <summary>
    /// Pairs a property path with the name to show for it.
    /// </summary>
    public class HareketGroupField
    {
        public string PropertyPath { get; set; }
        public string DisplayName { get; set; }
    }
}
