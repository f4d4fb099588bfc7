/*
 * Backs a WPF screen that creates, lists, edits and soft-deletes free work orders
 * (IsEmriTipi.Serbest), which have no sales order, and keeps each one paired with a row in the ERP
 * QPRODUCT table of the current firm and period. LoadAsync loads seasons, filter criteria, an
 * in-memory stock and unit cache and the depots, and then lists the orders. After that, the
 * selected season, the typed stock code and the batch search trigger reloads through property
 * setters. Create and update write the ERP row first and the local record second: create undoes
 * the ERP row if the local save fails, and update asks the user when no ERP row matched. Reads run
 * on background tasks with short-lived contexts or raw connections, and their results reach bound
 * collections through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using IXVONOR.Data.Context;
using System.Collections.ObjectModel;
using System.Configuration;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class SerbestIsEmriOlusturViewModel : BaseViewModel
    {
        /// <summary>
        /// Long-lived context built from the configured IxvonorConnection string and used by the
        /// edit, delete, update and create paths, so entities it loads stay tracked between those
        /// calls. Lists, seasons, criteria checks and batches are read instead through new contexts
        /// or connections on CurrentUserSession.ConnectionString.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly IQuickCreateService _quickCreateService = new QuickCreateService();

        #region Properties

        private DateTime _baslangicTarihi;
        public DateTime BaslangicTarihi
        {
            get { return _baslangicTarihi; }
            set
            {
                _baslangicTarihi = value;
                OnPropertyChanged(nameof(BaslangicTarihi));
            }
        }

        private DateTime _bitisTarihi;
        public DateTime BitisTarihi
        {
            get { return _bitisTarihi; }
            set
            {
                _bitisTarihi = value;
                OnPropertyChanged(nameof(BitisTarihi));
            }
        }

        private ObservableCollection<IsEmriDisplayItem> _isEmirleri;
        public ObservableCollection<IsEmriDisplayItem> IsEmirleri
        {
            get { return _isEmirleri; }
            set
            {
                _isEmirleri = value;
                OnPropertyChanged(nameof(IsEmirleri));
            }
        }

        private string _nokta;
        public string Nokta
        {
            get { return _nokta; }
            set
            {
                _nokta = value;
                OnPropertyChanged(nameof(Nokta));
            }
        }

        private double _miktar;
        public double Miktar
        {
            get { return _miktar; }
            set
            {
                _miktar = value;
                OnPropertyChanged(nameof(Miktar));
            }
        }

        private string _yeniPartiKodu;
        public string YeniPartiKodu
        {
            get { return _yeniPartiKodu; }
            set { _yeniPartiKodu = value; OnPropertyChanged(nameof(YeniPartiKodu)); }
        }

        private string _partiArama;
        /// <summary>
        /// Every assignment runs SearchPartilerFromDatabase. That call returns at once while no
        /// stock is selected, and a blank value reloads the full batch list of the selected stock.
        /// </summary>
        public string PartiArama
        {
            get { return _partiArama; }
            set
            {
                _partiArama = value;
                OnPropertyChanged(nameof(PartiArama));
                SearchPartilerFromDatabase();
            }
        }

        private string _typedStokKodu;
        /// <summary>
        /// Each assignment resolves the code against the stock cache, which may set or clear
        /// MevcutStok and so reload units and batches. Duzenle writes the backing field directly so
        /// that this resolution does not run.
        /// </summary>
        public string TypedStokKodu
        {
            get { return _typedStokKodu; }
            set
            {
                _typedStokKodu = value;
                OnPropertyChanged(nameof(TypedStokKodu));
                ResolveTypedStokKodu();
            }
        }

        private StokDto _mevcutStok;
        /// <summary>
        /// Setting a stock raises the derived display properties, fills Birimler synchronously from
        /// the cache and starts a background batch load. Clearing it empties units and batches and
        /// their selections. Because the batch query finishes later, SeciliParti keeps its old
        /// value until the result arrives and the newest batch is selected.
        /// </summary>
        public StokDto MevcutStok
        {
            get { return _mevcutStok; }
            set
            {
                _mevcutStok = value;
                OnPropertyChanged(nameof(MevcutStok));
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));

                if (_mevcutStok != null)
                {
                    LoadBirimlerForSelectedStok();
                    LoadPartilerForSelectedStok();
                }
                else
                {
                    Birimler?.Clear();
                    SeciliBirim = null;
                    Partiler?.Clear();
                    SeciliParti = null;
                }
            }
        }

        /// <summary>
        /// Show an empty code and the 'Seçilmedi' label when no stock is selected. Their change
        /// notifications are raised by the MevcutStok setter and by Duzenle.
        /// </summary>
        public string MevcutStokKodu => MevcutStok?.StokKodu ?? "";
        public string MevcutStokAdi => MevcutStok?.StokAdi ?? "Seçilmedi";

        private StokBirimDto _seciliBirim;
        public StokBirimDto SeciliBirim
        {
            get { return _seciliBirim; }
            set
            {
                _seciliBirim = value;
                OnPropertyChanged(nameof(SeciliBirim));
            }
        }

        private DepoDto _seciliDepo;
        public DepoDto SeciliDepo
        {
            get { return _seciliDepo; }
            set
            {
                _seciliDepo = value;
                OnPropertyChanged(nameof(SeciliDepo));
            }
        }

        private IxvonorPartiler _seciliParti;
        public IxvonorPartiler SeciliParti
        {
            get { return _seciliParti; }
            set
            {
                _seciliParti = value;
                OnPropertyChanged(nameof(SeciliParti));
            }
        }

        private ObservableCollection<StokBirimDto> _birimler;
        public ObservableCollection<StokBirimDto> Birimler
        {
            get { return _birimler; }
            set
            {
                _birimler = value;
                OnPropertyChanged(nameof(Birimler));
            }
        }

        private ObservableCollection<DepoDto> _depolar;
        public ObservableCollection<DepoDto> Depolar
        {
            get { return _depolar; }
            set
            {
                _depolar = value;
                OnPropertyChanged(nameof(Depolar));
            }
        }

        private ObservableCollection<IxvonorPartiler> _partiler;
        public ObservableCollection<IxvonorPartiler> Partiler
        {
            get { return _partiler; }
            set
            {
                _partiler = value;
                OnPropertyChanged(nameof(Partiler));
            }
        }

        /// <summary>
        /// After a full load or a quick create this holds the same items as Partiler.
        /// SearchPartilerFromDatabase refills only Partiler, so after a search the two lists
        /// differ.
        /// </summary>
        private ObservableCollection<IxvonorPartiler> _filtrelenenPartiler;
        public ObservableCollection<IxvonorPartiler> FiltrelenenPartiler
        {
            get { return _filtrelenenPartiler; }
            set
            {
                _filtrelenenPartiler = value;
                OnPropertyChanged(nameof(FiltrelenenPartiler));
            }
        }

        /// <summary>
        /// Raised from the MevcutStok setter and also from Duzenle, which bypasses that setter.
        /// </summary>
        public bool IsStockSelected => MevcutStok != null;

        public ICommand ListeleCommand { get; }
        public ICommand IsEmriOlusturCommand { get; }
        public ICommand QuickCreatePartiCommand { get; }
        public ICommand KapatCommand { get; }
        public ICommand OpenStokLookupCommand { get; }

        // Cache (in-memory search)
        private List<StokDto> _cachedStoklar;
        /// <summary>
        /// Both caches are replaced together only after both queries in LoadStokCache succeed.
        /// Until the first success they are null, and every lookup made through ?. finds nothing,
        /// so stock selection, unit lists and grid stock names stay empty.
        /// </summary>
        private List<StokBirimDto> _cachedStokBirimleri;

        // ✅ SEZON PARAMETRELERİ
        private ObservableCollection<SezonDisplayItem> _sezonlar;
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get { return _sezonlar; }
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Once _sezonReloadEnabled is set, each change reruns on a thread-pool task the season
        /// stock criterion, the stock cache, the depots and the list, in that order, because the
        /// cache and depot queries read the criteria of the new season. The task is not awaited, so
        /// the setter returns at once and failures show only through those methods' status
        /// messages. The work-order criteria from LoadIsEmriEkKriterler are not reread here. Code
        /// that must change the season without a reload writes _seciliSezon directly.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get { return _seciliSezon; }
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // Ilk yuklemede tetiklenmesin; yalnizca LoadAsync tamamlandiktan sonra yeniden yukle.
                if (_sezonReloadEnabled)
                    Task.Run(async () => { LoadSezonStokKriter(); LoadStokCache(); LoadDepolar(); await ListeleAsync(); });
            }
        }
        /// <summary>
        /// Filter fragments read from configuration tables. _stokEkKriter comes from the selected
        /// season's parameters, and the other three come from the newest active work-order criteria
        /// row. Each is passed through KriterGuvenlik.Temizle when read and is combined into the
        /// stock or depot query through KriterGuvenlik.WhereEkle.
        /// </summary>
        private string _stokEkKriter = "";
        private string _depoEkKriter = "";
        private string _musteriEkKriter = "";
        private string _isEmriStokEkKriter = "";


        /// <summary>
        /// LoadAsync turns this on only after the initial loads finish, so the default season
        /// chosen during loading does not start a second full reload.
        /// </summary>
        private bool _sezonReloadEnabled;  // Sezonlar yuklendikten sonra LoadAsync'ta acilir

        /// <summary>
        /// A non-null id marks the work order that GuncelleAsync will update and that Sil must also
        /// clear from the form. The stored number is the fiche number used to find its ERP row.
        /// </summary>
        private int? _duzenlenenIsEmriId;
        private string _duzenlenenIsEmriNo;
        private bool _isDuzenlemeModu;
        /// <summary>
        /// Switches IsEmriOlustur between creating and updating. The setter also raises
        /// KaydetButonMetni so the button caption follows the mode.
        /// </summary>
        public bool IsDuzenlemeModu
        {
            get { return _isDuzenlemeModu; }
            set { _isDuzenlemeModu = value; OnPropertyChanged(nameof(IsDuzenlemeModu)); OnPropertyChanged(nameof(KaydetButonMetni)); }
        }
        public string KaydetButonMetni => IsDuzenlemeModu ? "İŞ EMRİNİ GÜNCELLE" : "SERBEST İŞ EMRİ OLUŞTUR";
        /// <summary>
        /// The exported flag is recorded when editing starts, but GuncelleAsync rereads Aktarildi
        /// from the database row. The produced amount is copied from the grid item and drives the
        /// below-produced warning in GuncelleAsync.
        /// </summary>
        private bool _duzenlenenIsEmriAktarildi;
        private double _duzenlenenUretilenMiktar;

        public ICommand DuzenleCommand { get; }
        public ICommand SilCommand { get; }
        public ICommand DuzenlemeIptalCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// The permission check runs first, so without IsEmriOlustur rights no context or command
        /// is created and the caller receives UnauthorizedAccessException. Nothing is loaded here:
        /// LoadAsync must run afterwards to fill seasons, caches, depots and the grid.
        /// </summary>
        public SerbestIsEmriOlusturViewModel()
        {
            if (!PermissionService.HasPermission("IsEmriOlustur"))
                throw new UnauthorizedAccessException("İş emri oluşturma yetkiniz yok.");

            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);

            // The date range defaults to the 30 days ending today, and the production point starts
            // as "1", the same value FormuTemizle restores.
            BaslangicTarihi = DateTime.Today.AddDays(-30);
            BitisTarihi = DateTime.Today;
            IsEmirleri = new ObservableCollection<IsEmriDisplayItem>();
            Birimler = new ObservableCollection<StokBirimDto>();
            Depolar = new ObservableCollection<DepoDto>();
            Partiler = new ObservableCollection<IxvonorPartiler>();
            FiltrelenenPartiler = new ObservableCollection<IxvonorPartiler>();
            Sezonlar = new ObservableCollection<SezonDisplayItem>();  // ✅
            Nokta = "1"; // Default

            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            // The can-execute predicate mirrors the required-field check in IsEmriOlustur (stock,
            // unit, depot, batch and an amount above zero) but leaves out the season, which is
            // checked only when a new order is created.
            IsEmriOlusturCommand = new RelayCommand(IsEmriOlustur, () => MevcutStok != null && SeciliBirim != null && SeciliDepo != null && SeciliParti != null && Miktar > 0);
            QuickCreatePartiCommand = new RelayCommand(QuickCreateParti, () => MevcutStok != null);
            KapatCommand = new RelayCommand(Kapat);
            OpenStokLookupCommand = new RelayCommand(OpenStokLookup);
            DuzenleCommand = new RelayCommand<IsEmriDisplayItem>(Duzenle);
            SilCommand = new RelayCommand<IsEmriDisplayItem>(Sil);
            // Cancelling an edit runs FormuTemizle, so it also clears the stock, amount, batch and
            // new-batch inputs, not only the edit state.
            DuzenlemeIptalCommand = new RelayCommand(FormuTemizle);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The five loaders run in one background task in a fixed order. Seasons come first so that
        /// _seciliSezon is known. Next come the work-order criteria, then the season stock
        /// criterion, then the stock cache, which uses both stock criteria, then the depots, which
        /// read the season depot criterion. Each loader catches its own errors, so the outer catch
        /// mostly sees failures of the task itself. Changing the order would build the cache or the
        /// depot list with criteria of a missing or previous season.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Önbellek ve depolar yükleniyor...";
            try
            {
                await Task.Run(() =>
                {
                    LoadSezonlar();          // ✅ Sezonları yükle
                    LoadIsEmriEkKriterler();  // İş emri stok + depo + müşteri ek kriter
                    LoadSezonStokKriter();   // Sonra sezon ek kriterini uygula
                    LoadStokCache();         // Artık filtreli olarak yükle
                    LoadDepolar();           // Artık sorgu sırasında aktif edilen kriteri kullansın
                });

                // Sezonlar yuklendi - bundan sonra sezon degisiminde liste yeniden yuklenir.
                _sezonReloadEnabled = true;
                await ListeleAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Yükleme Hatası: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The three criteria are reset before the query. If no active row exists or the query
        /// throws, all three stay empty and the stock and depot queries run with no work-order
        /// filter. When several rows are active the highest LogicalRef wins: with active rows 4 and
        /// 9, row 9 is used.
        /// </summary>
        private void LoadIsEmriEkKriterler()
        {
            _isEmriStokEkKriter = "";
            _depoEkKriter = "";
            _musteriEkKriter = "";
            try
            {
                // LOGICALREF EN YUKSEK aktif kaydi al (birden fazla kayit varsa en son eklenen)
                var kriter = _context.Set<IxvonorIsEmirleriEkKriter>()
                    .Where(x => x.Aktif)
                    .OrderByDescending(x => x.LogicalRef)
                    .FirstOrDefault();

                if (kriter != null)
                {
                    _isEmriStokEkKriter = KriterGuvenlik.Temizle(kriter.StokEkKriter, "IsEmirleriEkKriter.StokEkKriter");
                    _depoEkKriter = KriterGuvenlik.Temizle(kriter.SiparisDepoEkKriter, "IsEmirleriEkKriter.SiparisDepoEkKriter");
                    _musteriEkKriter = KriterGuvenlik.Temizle(kriter.MusteriEkKriter, "IsEmirleriEkKriter.MusteriEkKriter");
                }
            }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Only seasons flagged both Aktif and Gorunsun are listed, ordered by code. The query runs
        /// on the calling thread, but Sezonlar is changed inside Dispatcher.Invoke because it is
        /// bound to the UI. The backing field is set instead of the property, so choosing the first
        /// season as the default never starts the setter's reload, and an existing selection is
        /// kept. Errors are swallowed.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    var list = context.Set<IxvonorSezonlar>()
                        .Where(s => s.Aktif && s.Gorunsun)
                        .OrderBy(s => s.Kodu)
                        .ToList()
                        .Select(s => new SezonDisplayItem
                        {
                            LogicalRef = s.LogicalRef,
                            DisplayText = s.Kodu
                        })
                        .ToList();

                    // Sezonlar koleksiyonu UI thread'inde guncellenir
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Sezonlar.Clear();
                        foreach (var s in list)
                            Sezonlar.Add(s);
                        if (_seciliSezon == null)
                            _seciliSezon = Sezonlar.FirstOrDefault();
                        OnPropertyChanged(nameof(SeciliSezon));
                    });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// _stokEkKriter is cleared first. With no season, no matching active production-type
        /// parameter row, a blank criterion or an error, the stock cache is therefore built without
        /// a season filter. The parameter row is matched by season code (the display text), not by
        /// LogicalRef.
        /// </summary>
        private void LoadSezonStokKriter()
        {
            _stokEkKriter = "";
            if (_seciliSezon == null) return;
            try
            {
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    var param = context.Set<IxvonorSezonParametreleri>()
                        .FirstOrDefault(x => x.Kodu == _seciliSezon.DisplayText && x.EvrakTipi == NorveliaVeLogoEvrakTipi.Uretim && x.Aktif);

                    if (param != null && !string.IsNullOrWhiteSpace(param.StokEkKriter))
                        _stokEkKriter = KriterGuvenlik.Temizle(param.StokEkKriter, "SezonParametreleri.StokEkKriter");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Both queries share one connection. The stock query passes the base SELECT through
        /// KriterGuvenlik.WhereEkle twice, first with the work-order criterion and then with the
        /// season criterion. The unit query has no criterion, so units of filtered-out stocks are
        /// cached too, but they are reached only through a cached stock. View names carry the firm
        /// number: firm 5 reads VIEW_IXVONOR_STOKLAR_5 and VIEW_IXVONOR_STOKBIRIMLERI_5, and 126 is
        /// used when the session has no firm.
        /// </summary>
        private void LoadStokCache()
        {
            try
            {
                string connectionString = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                var list = new List<StokDto>();
                var birimList = new List<StokBirimDto>();

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string stokQuery = KriterGuvenlik.WhereEkle(KriterGuvenlik.WhereEkle(
                        $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKKODU",
                        _isEmriStokEkKriter), _stokEkKriter);

                    using (var cmd = new SqlCommand(stokQuery, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new StokDto
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                StokKodu = reader["STOKKODU"]?.ToString(),
                                StokAdi = reader["STOKADI"]?.ToString()
                            });
                        }
                    }

                    string birimQuery =
                        $"SELECT LOGICALREF, STOKID, STOKKODU, STOKADI, BIRIMKODU, PAY, PAYDA, SIRANO FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo}";

                    using (var cmd = new SqlCommand(birimQuery, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            birimList.Add(new StokBirimDto
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                StokId = Convert.ToInt32(reader["STOKID"]),
                                StokKodu = reader["STOKKODU"]?.ToString(),
                                StokAdi = reader["STOKADI"]?.ToString(),
                                BirimKodu = reader["BIRIMKODU"]?.ToString(),
                                Pay = Convert.ToDouble(reader["PAY"]),
                                Payda = Convert.ToDouble(reader["PAYDA"]),
                                SiraNo = Convert.ToInt32(reader["SIRANO"])
                            });
                        }
                    }
                }

                // The caches are swapped only here, after both readers finish. A failure in either
                // query keeps the previous caches and is reported through StatusMessage.
                _cachedStoklar = list;
                _cachedStokBirimleri = birimList;
            }
            catch (Exception ex)
            {
                StatusMessage = $"HATA: Stok listesi yüklenemedi: {ex.Message}";
            }
        }

        /// <summary>
        /// SEZONPARAMETRELERI tablosundan seçili sezonun DepoEkKriter'ini okur.
        /// Boş veya yoksa null.
        /// </summary>
        private string SezonDepoKriteriOku()
        {
            // The trimmed season code is matched against a trimmed KODU column with the
            // SerbestUretim document type, while LoadSezonStokKriter matches the Uretim type.
            // Among matching active rows with a non-empty DEPOEKKRITER, the highest LOGICALREF
            // wins. Any exception returns null, which LoadDepolar treats like a missing criterion.
            try
            {
                if (SeciliSezon == null) return null;
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 DEPOEKKRITER FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 AND ISNULL(DEPOEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", (int)NorveliaVeLogoEvrakTipi.SerbestUretim);
                        var sonuc = cmd.ExecuteScalar();
                        return IXVONOR.WPF.Services.KriterGuvenlik.Temizle(sonuc?.ToString(), "SerbestIsEmri.DepoEkKriter");
                    }
                }
            }
            catch (Exception) { return null; }
        }

        private void LoadDepolar()
        {
            try
            {
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                string viewName = $"VIEW_IXVONOR_DEPOLAR_{firmaNo}";

                // Sezon kriterini sadece SORGU ICINDE kullan (captured local var).
                var depolar = new List<DepoDto>();
                // The season's depot criterion takes precedence, and the work-order depot
                // criterion applies only when the season one is blank, so the two are never
                // combined. The choice is held in a local variable and no field is changed.
                string sezonKriter = SezonDepoKriteriOku();
                if (string.IsNullOrWhiteSpace(sezonKriter))
                    sezonKriter = _depoEkKriter; // Sezon kriteri yoksa is emri depo ek kriteri

                using (var conn = new System.Data.SqlClient.SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(
                            "SELECT LOGICALREF, DEPONO, DEPOADI FROM " + viewName + " WHERE DEPOADI IS NOT NULL ORDER BY DEPONO",
                            sezonKriter), conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            depolar.Add(new DepoDto
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DepoNo = Convert.ToInt16(reader["DEPONO"]),
                                DepoAdi = reader["DEPOADI"]?.ToString()
                            });
                        }
                    }
                }

                // UI'i guncelle ama local sezon degerine DOKUNMA (SeciliSezon)
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Runs on the UI thread because Depolar is bound. Every reload, including one
                    // caused by a season change, replaces the earlier depot choice with the first
                    // row, which is the lowest DEPONO by the ORDER BY.
                    Depolar.Clear();
                    foreach (var d in depolar) Depolar.Add(d);
                    // Ilk depoyu varsayilan olarak sec
                    SeciliDepo = Depolar.FirstOrDefault();
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"HATA: Depo listesi yüklenemedi: {ex.Message}";
            }
        }

        /// <summary>
        /// The season is copied into locals before the background task, so the query uses the
        /// selection at call time. With no season selected, every active free order in the date
        /// range is listed. Otherwise orders of that season plus orders with no season are listed:
        /// with season 7 selected, orders with SezonId 7 or null appear and SezonId 3 does not.
        /// </summary>
        public async Task ListeleAsync()
        {
            IsBusy = true;
            StatusMessage = "İş emirleri listeleniyor...";

            // Captured locals
            var sezonRef = SeciliSezon?.LogicalRef;
            int sezonIdFiltre = sezonRef.GetValueOrDefault();

            try
            {
                await Task.Run(() =>
                {
                    using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        // The end day is made inclusive by comparing against midnight of the
                        // following day, so an order saved late on the end day still appears. The
                        // start compares against midnight of the start day.
                        var bitisTarihiErtesi = BitisTarihi.Date.AddDays(1);

                        // Serbest iş emri = IsEmriTipi == 2
                        // Sezonu olmayan serbest iş emirleri de listelenir
                        var localIsEmirleri = context.IsEmirleri
                            .Where(ie => ie.Aktif
                                && ie.IsEmriTipi == (int)IsEmriTipi.Serbest
                                && ie.KayitZamani >= BaslangicTarihi.Date 
                                && ie.KayitZamani < bitisTarihiErtesi
                                && ((sezonRef == null || ie.SezonId == sezonIdFiltre) || ie.SezonId == null))
                            .OrderByDescending(ie => ie.LogicalRef)
                            .Select(ie => new IsEmriDisplayItem
                            {
                                LogicalRef = ie.LogicalRef,
                                IsEmriNo = ie.IsEmriNo,
                                UretimNoktasi = ie.UretimNoktasi,
                                PartiNo = ie.PartiNo,
                                SiparisNo = "Serbest İş Emri", // Sipariş yok, bu alan Serbest İş Emri göster
                                BelgeNumarasi = ie.BelgeNumarasi,
                                StokKodu = "", // Doldurulacak
                                StokAdi = "",  // Doldurulacak
                                Miktar = ie.Miktar,
                                BirimKodu = ie.BirimKodu,
                                Tarih = ie.KayitZamani,
                                LogoFisNo = ie.LogoFisNo,
                                Aktarildi = ie.Aktarildi
                            })
                            .ToList();

                        // Produced amounts are loaded once per listing and looked up for each
                        // order by order ref, stock, sales order and sales order line. Season
                        // names come from a dictionary of active seasons only.
                        var uretimTablo = IXVONOR.WPF.Helpers.UretilenMiktarTablosu.Yukle(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString);

                        // Önbellek (cache) kullanarak stok ve sezon adlarını oku
                        var sezonDict = context.Set<IxvonorSezonlar>()
                            .Where(s => s.Aktif)
                            .ToList()
                            .ToDictionary(s => s.LogicalRef, s => s.Kodu);

                        // The projection does not carry StokId, SiparisId, SiparisDetayId or
                        // SezonId, so each order is fetched again by LogicalRef to fill those
                        // columns. A stock missing from the cache, or an inactive or absent
                        // season, shows as an empty string.
                        foreach (var ie in localIsEmirleri)
                        {
                            var localEntity = context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == ie.LogicalRef);
                            if (localEntity != null)
                            {
                                var stok = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == localEntity.StokId);
                                ie.StokKodu = stok?.StokKodu ?? "";
                                ie.StokAdi = stok?.StokAdi ?? "";
                                ie.UretilenMiktar = uretimTablo.Getir(localEntity.LogicalRef, localEntity.StokId, localEntity.SiparisId, localEntity.SiparisDetayId);
                                ie.SezonAdi = localEntity.SezonId.HasValue && sezonDict.TryGetValue(localEntity.SezonId.Value, out var k) ? k : "";
                            }
                    }

                    // The grid collection is replaced on the UI thread. The status becomes 'Hazır'
                    // only after the whole task completes without error.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsEmirleri.Clear();
                        foreach (var item in localIsEmirleri)
                        {
                            IsEmirleri.Add(item);
                        }
                    });
                    }
                });

                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Blank input clears the stock. Otherwise the first cached stock whose trimmed code equals
        /// the trimmed input, ignoring case, is selected, so ' ab-1' selects a stock stored as
        /// 'AB-1'. When nothing matches, including while the cache is null, the current stock is
        /// cleared only if its code differs from the untrimmed input, compared ignoring case.
        /// </summary>
        private void ResolveTypedStokKodu()
        {
            if (string.IsNullOrWhiteSpace(TypedStokKodu))
            {
                MevcutStok = null;
                return;
            }

            // Find in cache (faster and casing-safe)
            var stok = _cachedStoklar?.FirstOrDefault(s => string.Equals(s.StokKodu?.Trim(), TypedStokKodu.Trim(), StringComparison.OrdinalIgnoreCase));
            if (stok != null)
            {
                MevcutStok = stok; // Setter loads units and batches
            }
            else
            {
                // Not found, clear stock
                if (MevcutStok != null && !string.Equals(MevcutStok.StokKodu, TypedStokKodu, StringComparison.OrdinalIgnoreCase))
                {
                    MevcutStok = null;
                }
            }
        }

        /// <summary>
        /// Units are filtered from the cache by StokId equal to the stock's LogicalRef and kept in
        /// the order the view returned them. The first one is selected and replaces any earlier
        /// unit choice. If the cache has not been loaded, the unit list and selection are cleared
        /// instead.
        /// </summary>
        private void LoadBirimlerForSelectedStok()
        {
            if (MevcutStok == null || _cachedStokBirimleri == null)
            {
                Birimler?.Clear();
                SeciliBirim = null;
                return;
            }

            // Memory filter
            var list = _cachedStokBirimleri.Where(u => u.StokId == MevcutStok.LogicalRef).ToList();

            Birimler.Clear();
            foreach (var birim in list)
                Birimler.Add(birim);

            SeciliBirim = Birimler.FirstOrDefault();
        }

        /// <summary>
        /// The stock id and connection string are copied before Task.Run, so the background query
        /// does not read properties that may change meanwhile. All batches of the stock come back
        /// newest first, and both batch lists are refilled on the UI thread with the newest batch
        /// selected. The method returns before the batches arrive, and a failure is only logged,
        /// which leaves the lists as they were.
        /// </summary>
        private void LoadPartilerForSelectedStok()
        {
            if (MevcutStok == null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Partiler?.Clear();
                    FiltrelenenPartiler?.Clear();
                    SeciliParti = null;
                });
                return;
            }

            int stokId = MevcutStok.LogicalRef;
            string connectionString = CurrentUserSession.ConnectionString;

            Task.Run(() =>
            {
                try
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        // Aliases match the IxvonorPartiler property names because
                        // Database.SqlQuery maps result columns to properties by name. ISNULL
                        // turns a missing AKTIF into true.
                        string sql = @"SELECT 
                                        LOGICALREF AS LogicalRef, 
                                        KAYITZAMANI AS KayitZamani, 
                                        KAYITEDENKULLANICI AS KayitEdenKullanici, 
                                        GUNCELLEMEZAMANI AS GuncellemeZamani, 
                                        GUNCELLEYENKULLANICI AS GuncelleyenKullanici, 
                                        ENTEGRASYONID AS EntegrasyonId, 
                                        STOKID AS StokId, 
                                        PARTIKODU AS PartiKodu, 
                                        ACIKLAMA AS Aciklama,
                                        ISNULL(AKTIF, 1) AS Aktif 
                                      FROM IXVONOR_PARTILER 
                                      WHERE STOKID = @StokId 
                                      ORDER BY LOGICALREF DESC";

                        var genelPartiler = context.Database.SqlQuery<IxvonorPartiler>(sql,
                            new System.Data.SqlClient.SqlParameter("@StokId", stokId))
                            .ToList();

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Partiler.Clear();
                            FiltrelenenPartiler.Clear();
                            foreach (var p in genelPartiler)
                            {
                                Partiler.Add(p);
                                FiltrelenenPartiler.Add(p);
                            }
                            SeciliParti = Partiler.FirstOrDefault();
                        });
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log(ex, "SerbestIsEmriOlusturViewModel.LoadPartilerForSelectedStok");
                }
            });
        }

        /// <summary>
        /// A blank search falls back to the full list for the stock. Otherwise the trimmed term is
        /// wrapped in % for a contains match, so '23' finds both 'A23B' and '230'. Only Partiler is
        /// refilled, and its first (newest) match is selected. No match leaves SeciliParti null,
        /// which keeps the create command disabled.
        /// </summary>
        private void SearchPartilerFromDatabase()
        {
            if (MevcutStok == null) return;

            string arama = PartiArama?.Trim();
            if (string.IsNullOrWhiteSpace(arama))
            {
                LoadPartilerForSelectedStok();
                return;
            }

            int stokId = MevcutStok.LogicalRef;
            string connectionString = CurrentUserSession.ConnectionString;

            Task.Run(() =>
            {
                try
                {
                    using (var context = new IxvonorDbContext(connectionString))
                    {
                        string sql = @"SELECT 
                                        LOGICALREF AS LogicalRef, 
                                        KAYITZAMANI AS KayitZamani, 
                                        KAYITEDENKULLANICI AS KayitEdenKullanici, 
                                        GUNCELLEMEZAMANI AS GuncellemeZamani, 
                                        GUNCELLEYENKULLANICI AS GuncelleyenKullanici, 
                                        ENTEGRASYONID AS EntegrasyonId, 
                                        STOKID AS StokId, 
                                        PARTIKODU AS PartiKodu, 
                                        ACIKLAMA AS Aciklama,
                                        ISNULL(AKTIF, 1) AS Aktif 
                                      FROM IXVONOR_PARTILER 
                                      WHERE STOKID = @StokId AND PARTIKODU LIKE @Arama 
                                      ORDER BY LOGICALREF DESC";

                        var filtered = context.Database.SqlQuery<IxvonorPartiler>(sql,
                            new System.Data.SqlClient.SqlParameter("@StokId", stokId),
                            new System.Data.SqlClient.SqlParameter("@Arama", "%" + arama + "%"))
                            .ToList();

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Partiler.Clear();
                            foreach (var p in filtered)
                            {
                                Partiler.Add(p);
                            }
                            SeciliParti = Partiler.FirstOrDefault();
                        });
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log(ex, "SerbestIsEmriOlusturViewModel.SearchPartilerFromDatabase");
                }
            });
        }

        /// <summary>
        /// The entered code is normalised by MetinYardimcisi.BuyukHarf before both the duplicate
        /// check and the insert, so the stored form is the one compared. A batch with the same
        /// stock and code is reused and not inserted again. A new row records the selected firm's
        /// LogicalRef as EntegrasyonId and the current user's ref, with 0 for either one when it is
        /// missing.
        /// </summary>
        private void QuickCreateParti()
        {
            if (MevcutStok == null) return;

            var partiKodu = IXVONOR.Core.Helpers.MetinYardimcisi.BuyukHarf(YeniPartiKodu);
            if (string.IsNullOrWhiteSpace(partiKodu)) return;
            try
            {
                // Database duplicate details check
                string connectionString = CurrentUserSession.ConnectionString;
                int entegrasyonId = CurrentUserSession.SeciliFirmaLogicalRef ?? 0;

                IxvonorPartiler yeniParti;
                using (var context = new IxvonorDbContext(connectionString))
                {
                    // Duplicate check directly on DbSet
                    yeniParti = context.Set<IxvonorPartiler>().FirstOrDefault(p => p.StokId == MevcutStok.LogicalRef && p.PartiKodu == partiKodu);

                    if (yeniParti == null)
                    {
                        yeniParti = new IxvonorPartiler
                        {
                            StokId = MevcutStok.LogicalRef,
                            PartiKodu = partiKodu,
                            EntegrasyonId = entegrasyonId,
                            Aktif = true,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                        };
                        context.Set<IxvonorPartiler>().Add(yeniParti);
                        context.SaveChanges();
                    }
                }

                // The input box is cleared only after the database step succeeds. On failure the
                // typed code stays, so the user can try again.
                YeniPartiKodu = string.Empty; // Clear text box

                // Add to in-memory observable list if it's not there yet
                var existing = Partiler.FirstOrDefault(p => p.PartiKodu == partiKodu);
                // A batch not yet shown is inserted at index 0 of both lists to match their
                // newest-first order. If a batch with that code is already listed, that listed
                // instance is the one selected.
                if (existing == null)
                {
                    Partiler.Insert(0, yeniParti);
                    FiltrelenenPartiler.Insert(0, yeniParti);
                    existing = yeniParti;
                }

                SeciliParti = existing;
                StatusMessage = $"'{partiKodu}' partisi oluşturuldu ve seçildi.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
                BilgiMesajWindow.Goster("Hata", $"Parti oluşturulurken hata: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private string GetNextIsEmriNo()
        {
            // The number comes from IsEmriNoUretici.GetNext with the long-lived context, the
            // session connection string and the current QPRODUCT table name. IsEmriOlustur calls
            // this again whenever a number turns out to be taken.
            return IXVONOR.WPF.Helpers.IsEmriNoUretici.GetNext(
                _context,
                IXVONOR.Services.Auth.CurrentUserSession.ConnectionString,
                QProductTabloAdi());
        }

        /// <summary>
        /// Reloads the active order from _context instead of trusting the grid item, and shows
        /// 'Kayıt bulunamadı.' if it has since been deleted. Depot and unit fall back to the
        /// current selection when the stored one is not in the loaded lists. If the stock is not in
        /// the cache, stock, units and batches keep their current values, but edit mode is still
        /// entered.
        /// </summary>
        private void Duzenle(IsEmriDisplayItem item)
        {
            if (item == null) return;
            var ie = _context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == item.LogicalRef && x.Aktif);
            if (ie == null) { StatusMessage = "Kayıt bulunamadı."; return; }

            _duzenlenenIsEmriAktarildi = ie.Aktarildi;
            _duzenlenenUretilenMiktar = item.UretilenMiktar;

            _duzenlenenIsEmriId = ie.LogicalRef;
            _duzenlenenIsEmriNo = ie.IsEmriNo;

            Nokta = ie.UretimNoktasi;
            Miktar = ie.Miktar;

            SeciliDepo = Depolar.FirstOrDefault(d => d.LogicalRef == ie.DepoId) ?? SeciliDepo;
            
            // Stoku cache'den bul ve sec
            var stok = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == ie.StokId);
            if (stok != null)
            {
                // The stock and the typed code are written to their backing fields with manual
                // notifications. Their setters would start the asynchronous batch load and the
                // typed-code resolution, and the late result would overwrite the stored batch with
                // the newest one. Units are loaded synchronously, and batches go through
                // PartileriYukleVeSec, which selects the stored batch code.
                _mevcutStok = stok;
                _typedStokKodu = stok.StokKodu;
                OnPropertyChanged(nameof(MevcutStok));
                OnPropertyChanged(nameof(MevcutStokKodu));
                OnPropertyChanged(nameof(MevcutStokAdi));
                OnPropertyChanged(nameof(IsStockSelected));
                OnPropertyChanged(nameof(TypedStokKodu));
                LoadBirimlerForSelectedStok();
                SeciliBirim = Birimler.FirstOrDefault(b => b.LogicalRef == ie.BirimId) ?? SeciliBirim;
                PartileriYukleVeSec(stok.LogicalRef, ie.PartiNo);
            }

            IsDuzenlemeModu = true;
            StatusMessage = $"'{ie.IsEmriNo}' düzenleniyor.";
        }

        /// <summary>Stokun partilerini yukleyip secileni secer.</summary>
        private void PartileriYukleVeSec(int stokId, string secilecekPartiKodu)
        {
            // Runs the same query as LoadPartilerForSelectedStok but synchronously on the calling
            // thread, so the selection is final when Duzenle returns. The stored code is matched
            // trimmed and ignoring case, so 'p12 ' selects 'P12'. If no batch matches, the newest
            // batch is selected.
            try
            {
                using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    string sql = @"SELECT
                                    LOGICALREF AS LogicalRef,
                                    KAYITZAMANI AS KayitZamani,
                                    KAYITEDENKULLANICI AS KayitEdenKullanici,
                                    GUNCELLEMEZAMANI AS GuncellemeZamani,
                                    GUNCELLEYENKULLANICI AS GuncelleyenKullanici,
                                    ENTEGRASYONID AS EntegrasyonId,
                                    STOKID AS StokId,
                                    PARTIKODU AS PartiKodu,
                                    ACIKLAMA AS Aciklama,
                                    ISNULL(AKTIF, 1) AS Aktif
                                  FROM IXVONOR_PARTILER
                                  WHERE STOKID = @StokId
                                  ORDER BY LOGICALREF DESC";

                    var partiler = context.Database.SqlQuery<IxvonorPartiler>(sql,
                        new System.Data.SqlClient.SqlParameter("@StokId", stokId)).ToList();

                    Partiler.Clear();
                    FiltrelenenPartiler.Clear();
                    foreach (var p in partiler)
                    {
                        Partiler.Add(p);
                        FiltrelenenPartiler.Add(p);
                    }
                    SeciliParti = Partiler.FirstOrDefault(p =>
                        string.Equals(p.PartiKodu?.Trim(), secilecekPartiKodu?.Trim(), StringComparison.OrdinalIgnoreCase))
                        ?? Partiler.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "SerbestIsEmriOlusturViewModel.PartileriYukleVeSec");
            }
        }

        /// <summary>Verilen is emrini duzenleme modunda acar - public.</summary>
        public void DuzenlemeAc(int isEmriLogicalRef)
        {
            // Builds the grid item from the database row and the stock cache, including the
            // produced amount, so Duzenle receives the same fields a listing would give. The
            // season goes through its backing field to skip the setter's list reload, which would
            // replace the single-row grid. When the order has no season or its season is not
            // loaded, the selection becomes null.
            var ie = _context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == isEmriLogicalRef && x.Aktif);
            if (ie == null) { StatusMessage = "Kayıt bulunamadı."; return; }

            var stok = _cachedStoklar?.FirstOrDefault(s => s.LogicalRef == ie.StokId);
            var uretimTablo = IXVONOR.WPF.Helpers.UretilenMiktarTablosu.Yukle(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString);
            var isEmriItem = new IsEmriDisplayItem
            {
                LogicalRef = ie.LogicalRef,
                SiparisId = ie.SiparisId,
                IsEmriNo = ie.IsEmriNo,
                UretimNoktasi = ie.UretimNoktasi,
                PartiNo = ie.PartiNo,
                SiparisNo = "Serbest İş Emri",
                BelgeNumarasi = ie.BelgeNumarasi,
                StokKodu = stok?.StokKodu ?? "",
                StokAdi = stok?.StokAdi ?? "",
                Miktar = ie.Miktar,
                UretilenMiktar = uretimTablo.Getir(ie.LogicalRef, ie.StokId, ie.SiparisId, ie.SiparisDetayId),
                BirimKodu = ie.BirimKodu,
                SezonAdi = Sezonlar.FirstOrDefault(s => s.LogicalRef == ie.SezonId)?.DisplayText ?? "",
                Tarih = ie.KayitZamani,
                LogoFisNo = ie.LogoFisNo,
                Aktarildi = ie.Aktarildi,
                IsEmriTipi = ie.IsEmriTipi
            };

            // Sezon seciminde grid yenilemesi olmasin diye direkt set
            _seciliSezon = Sezonlar.FirstOrDefault(s => s.LogicalRef == ie.SezonId);
            OnPropertyChanged(nameof(SeciliSezon));

            // Grid'de yalnizca duzenlenen kayit gosterilir
            IsEmirleri.Clear();
            IsEmirleri.Add(isEmriItem);

            Duzenle(isEmriItem);
        }

        /// <summary>
        /// The record must still be active, must not be exported and must be confirmed by the user.
        /// The ERP row is deleted first, so if that throws, the local record stays active. The
        /// local record is soft-deleted by clearing Aktif and stamping the update time and user,
        /// and the form is cleared if it held this order. The list is reloaded without awaiting
        /// after both success and failure.
        /// </summary>
        private void Sil(IsEmriDisplayItem item)
        {
            if (item == null) return;
            var ie = _context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == item.LogicalRef && x.Aktif);
            if (ie == null) { StatusMessage = "Kayıt bulunamadı."; return; }
            if (ie.Aktarildi) { BilgiMesajWindow.Goster("İşlem Engellendi", "Bu iş emri aktarıldığı için silinemez.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
            if (!OnayMesajWindow.Onayla("Silme Onayı", $"'{ie.IsEmriNo}' numaralı serbest iş emri silinsin mi?", "EVET, SİL")) return;

            try
            {
                IsBusy = true;
                // QProduct'taki ilgili satiri da sil.
                LogoQProductSil(ie.IsEmriNo);

                ie.Aktif = false;
                ie.GuncellemeZamani = DateTime.Now;
                ie.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _context.SaveChanges();

                if (_duzenlenenIsEmriId == ie.LogicalRef)
                    FormuTemizle();

                StatusMessage = $"'{ie.IsEmriNo}' silindi.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Silme hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", $"İş emri silinirken hata oluştu: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally { IsBusy = false; }

            _ = ListeleAsync();
        }

        /// <summary>
        /// Depot, season and date range are left unchanged. Clearing MevcutStok empties units and
        /// batches through its setter, and clearing TypedStokKodu then resolves the blank code,
        /// which sets MevcutStok to null again.
        /// </summary>
        private void FormuTemizle()
        {
            _duzenlenenIsEmriId = null;
            _duzenlenenIsEmriNo = null;
            IsDuzenlemeModu = false;
            MevcutStok = null;
            TypedStokKodu = string.Empty;
            Miktar = 0;
            Nokta = "1";
            SeciliParti = null;
            YeniPartiKodu = string.Empty;
        }

        /// <summary>Aktif firma + donem icin QPRODUCT tabloadi (LG_{firma}_{donem}_QPRODUCT).</summary>
        private string QProductTabloAdi()
        {
            // The period is padded to two digits and falls back to "01" when it is missing or not
            // numeric. Firm 5 with period "3" gives LG_5_03_QPRODUCT, and period "x" gives
            // LG_5_01_QPRODUCT. The firm falls back to 126 when none is selected.
            int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
            string donemNo = CurrentUserSession.SeciliDonemNo ?? "01";
            donemNo = int.TryParse(donemNo, out int dn) ? dn.ToString("00") : "01";
            return $"LG_{firmaNo}_{donemNo}_QPRODUCT";
        }

        private void LogoQProductSil(string ficheNo)
        {
            // Only rows with ORDERREF 0 are deleted, which is the value IsEmriOlustur writes, so a
            // row with the same fiche number and a non-zero ORDERREF is not touched. A blank
            // number does nothing. Errors are not caught here, which lets Sil stop before the
            // local soft delete.
            if (string.IsNullOrWhiteSpace(ficheNo)) return;
            using (var conn = new System.Data.SqlClient.SqlConnection(CurrentUserSession.ConnectionString))
            {
                conn.Open();
                var sql = $"DELETE FROM [dbo].[{QProductTabloAdi()}] WHERE FICHENO = @FicheNo AND ORDERREF = 0";
                using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@FicheNo", ficheNo);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private async Task GuncelleAsync()
        {
            // Every check runs before any write: an order must be open for editing, the required
            // fields must be set and the row must still be active. Two confirmations may follow,
            // one when the new amount is below what was already produced (for example 30 against
            // 40 produced) and one when the order was exported. Cancelling either of them returns
            // before anything is written.
            if (_duzenlenenIsEmriId == null) { BilgiMesajWindow.Goster("Kayıt Seçilmedi", "Güncellenecek iş emri seçilmedi. Listeden bir iş emri seçip düzenle butonuna basın.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
            if (MevcutStok == null || SeciliBirim == null || SeciliDepo == null || SeciliParti == null || Miktar <= 0)
            { BilgiMesajWindow.Goster("Eksik Bilgi", "Lütfen tüm zorunlu alanları doldurun ve miktar girin.", BilgiMesajWindow.BilgiTipi.Uyari); return; }

            IsBusy = true;
            StatusMessage = "İş emri güncelleniyor...";

            try
            {
                var ie = _context.IsEmirleri.FirstOrDefault(x => x.LogicalRef == _duzenlenenIsEmriId.Value && x.Aktif);
                if (ie == null)
                {
                    BilgiMesajWindow.Goster("Hata", "Güncellenecek iş emri bulunamadı.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                // Miktar guvenlik kontrolu
                if (_duzenlenenUretilenMiktar > 0 && Miktar < _duzenlenenUretilenMiktar)
                {
                    var onayUretilen = OnayMesajWindow.Onayla("Üretilenin Altında Miktar",
                        $"Bu iş emri için şu ana kadar {_duzenlenenUretilenMiktar:N2} üretilmiş.\n" +
                        $"Yeni miktar ({Miktar:N2}) bunun ALTINDA.\n\n" +
                        $"İş emri aşılmış görünecek. Devam edilsin mi?",
                        "EVET, DEVAM ET");
                    if (!onayUretilen) { IsBusy = false; StatusMessage = "Güncelleme iptal edildi."; return; }
                }

                // Aktarilmis is emri: degisiklik HEM Logo HEM IXVONOR tarafinda uygulanir
                if (ie.Aktarildi)
                {
                    var onayAktarildi = OnayMesajWindow.Onayla("Logo'ya Aktarılmış İş Emri",
                        $"'{ie.IsEmriNo}' numaralı iş emri Logo'ya aktarılmış durumda.\n\n" +
                        $"Miktar: {ie.Miktar:N2} → {Miktar:N2}\n\n" +
                        $"Değişiklik HEM Logo üretim emri satırında HEM IXVONOR tarafında uygulanacak. Devam edilsin mi?",
                        "EVET, GÜNCELLE");
                    if (!onayAktarildi) { IsBusy = false; StatusMessage = "Güncelleme iptal edildi."; return; }
                }

                // Birim seti Logo'dan cekilir (QPRODUCT.USETREF icin gerekli)
                string connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                // The stock's unit set ref is read from the firm's ITEMS table for the USETREF
                // column. A missing item row makes ExecuteScalar return null, which becomes 0 and
                // stops the update with an error before any write.
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                int unitSetRef = 0;
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        $"SELECT UNITSETREF FROM LG_{firmaNo}_ITEMS WHERE LOGICALREF = @StokId", conn))
                    {
                        cmd.Parameters.AddWithValue("@StokId", MevcutStok.LogicalRef);
                        unitSetRef = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                }
                if (unitSetRef == 0)
                    throw new Exception("Malzemenin Logo birim seti bulunamadı. Lütfen stok kartını kontrol edin.");

                // Once Logo tarafini guncelle, IXVONOR tarafi sonra SaveChanges ile guncellenir
                int logoGuncellenen = 0;
                // The ERP row, matched by fiche number and ORDERREF 0, is updated before the local
                // record, and the affected row count decides the next step. This update runs
                // whether or not the order is marked exported; the flag only adds a confirmation.
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    var sql = $@"UPDATE [dbo].[{QProductTabloAdi()}]
                                 SET ITEMREF = @ITEMREF, UOMREF = @UOMREF, USETREF = @USETREF,
                                     AMOUNT = @AMOUNT, SOURCEINDEX = @SOURCEINDEX, CYPHCODE = @CYPHCODE
                                 WHERE FICHENO = @FICHENO AND ORDERREF = 0";
                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ITEMREF",      MevcutStok.LogicalRef);
                        cmd.Parameters.AddWithValue("@UOMREF",       SeciliBirim.LogicalRef);
                        cmd.Parameters.AddWithValue("@USETREF",      unitSetRef);
                        cmd.Parameters.AddWithValue("@AMOUNT",       Miktar);
                        cmd.Parameters.AddWithValue("@SOURCEINDEX",  SeciliDepo.DepoNo);
                        cmd.Parameters.AddWithValue("@CYPHCODE",     Nokta ?? "");
                        cmd.Parameters.AddWithValue("@FICHENO",      _duzenlenenIsEmriNo ?? ie.IsEmriNo);
                        logoGuncellenen = cmd.ExecuteNonQuery();
                    }
                }

                // Zero rows means no ERP row matched. The user then chooses between updating only
                // the local record and abandoning; abandoning leaves both sides unwritten.
                if (logoGuncellenen == 0)
                {
                    // Logo satiri bulunamadiysa kullaniciya sor
                    var onayLogoEslesme = OnayMesajWindow.Onayla("Logo Kaydı Bulunamadı",
                        $"'{ie.IsEmriNo}' numaralı iş emrinin Logo üretim emri satırı bulunamadı.\n\n" +
                        "Yalnızca IXVONOR tarafı güncellensin mi?\n" +
                        "(Hayır derseniz hiçbir değişiklik uygulanmaz.)",
                        "EVET, YALNIZCA IXVONOR");
                    if (!onayLogoEslesme)
                    {
                        IsBusy = false;
                        StatusMessage = $"'{ie.IsEmriNo}' güncellenmedi: Logo kaydı eşleşmedi.";
                        return;
                    }
                }

                // The old amount is kept only for the audit text. All editable fields are copied
                // onto the tracked entity and saved through _context, including the season from
                // the current selection, which is null when no season is selected.
                double eskiMiktar = ie.Miktar;

                ie.StokId = MevcutStok.LogicalRef;
                ie.BirimId = SeciliBirim.LogicalRef;
                ie.BirimKodu = SeciliBirim.BirimKodu;
                ie.Miktar = Miktar;
                ie.NormalMiktar = Miktar;
                ie.DepoId = SeciliDepo.LogicalRef;
                ie.UretimNoktasi = Nokta ?? "";
                ie.PartiNo = SeciliParti?.PartiKodu ?? "";
                ie.SezonId = SeciliSezon?.LogicalRef;
                ie.GuncellemeZamani = DateTime.Now;
                ie.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;

                _context.SaveChanges();

                // Degisim iz kaydi
                try
                {
                    IXVONOR.WPF.Services.LogServisi.Aksiyon(
                        "IsEmriDegistir", "Guncelleme", "IXVONOR_ISEMIRLERI", ie.LogicalRef, null,
                        $"Serbest iş emri {ie.IsEmriNo} güncellendi. Miktar {eskiMiktar:N2} → {ie.Miktar:N2}. " +
                        $"Logo satırı: {logoGuncellenen} satır güncellendi.");
                }
                catch { /* log kaydet hatalari ana akisi bozmasin */ }

                // The status text and the message box tell the user whether the ERP row changed; a
                // zero count means only the local record was updated. The form is cleared and the
                // list reloaded only when every step succeeded.
                StatusMessage = logoGuncellenen == 0
                    ? $"'{ie.IsEmriNo}' yerel olarak güncellendi, Logo kaydı eşleşmedi."
                    : $"'{ie.IsEmriNo}' güncellendi.";

                if (logoGuncellenen == 0)
                    BilgiMesajWindow.Goster("Logo Kaydı Güncellenmedi",
                        $"İş emri '{ie.IsEmriNo}' IXVONOR tarafında güncellendi ancak Logo üretim emri satırı bulunamadı (iş emri no: {_duzenlenenIsEmriNo ?? ie.IsEmriNo}).\n\nLogo kaydı eski değerleriyle kalmış olabilir; lütfen Logo tarafını kontrol edin.",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                else
                    BilgiMesajWindow.Goster("Güncellendi", $"İş emri '{ie.IsEmriNo}' güncellendi.", BilgiMesajWindow.BilgiTipi.Basari);

                FormuTemizle();
                await ListeleAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = "Güncelleme hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", $"İş emri güncellenirken hata oluştu: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The single save command: in edit mode it hands over to GuncelleAsync. As an async void
        /// method it cannot pass exceptions to a caller, so the outer catch reports them. A new
        /// order needs a selected season, unlike an update.
        /// </summary>
        private async void IsEmriOlustur()
        {
            if (IsDuzenlemeModu)
            {
                await GuncelleAsync();
                return;
            }

            if (MevcutStok == null || SeciliBirim == null || SeciliDepo == null || SeciliParti == null || Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Eksik Bilgi", "Lütfen tüm zorunlu alanları doldurun ve miktar girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (SeciliSezon == null)
            {
                BilgiMesajWindow.Goster("Eksik Bilgi", "Sezon seçilmeden serbest iş emri oluşturulamaz. Lütfen sağ panelden bir sezon seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            IsBusy = true;
            StatusMessage = "Serbest iş emri oluşturuluyor...";

            try
            {
                // Firm and period come from the session with the fallbacks 126 and "01". The
                // period is padded to two digits exactly as in QProductTabloAdi, and the insert
                // and the duplicate check build that same table name inline.
                string connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                string donemNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliDonemNo ?? "01";
                donemNo = int.TryParse(donemNo, out int dn) ? dn.ToString("00") : "01";

                // Logo tarafında gerekli olan birim seti
                int unitSetRef = 0;
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    var itemSql = $"SELECT UNITSETREF FROM LG_{firmaNo}_ITEMS WHERE LOGICALREF = @StokId";
                    using (var cmd = new System.Data.SqlClient.SqlCommand(itemSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@StokId", MevcutStok.LogicalRef);
                        unitSetRef = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                }

                if (unitSetRef == 0)
                    throw new Exception("Malzemenin Logo birim seti bulunamadı. Lütfen stok kartını kontrol edin.");

                // The first number is requested only after the unit-set check passes.
                string ficheNo = GetNextIsEmriNo();

                // Logo tarafına QPRODUCT kaydını ekle
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    // Columns not set by parameters get fixed literals in the statement. DATE_ and
                    // the creation date use the server's GETDATE(), and ORDERREF is written as 0,
                    // the value that the delete and update statements match on.
                    string sql = $@"
                        INSERT INTO [dbo].[LG_{firmaNo}_{donemNo}_QPRODUCT] (
                            FICHENO, DATE_, FTIME, SPECODE, CYPHCODE, ITEMREF, UOMREF, USETREF,
                            UINFO1, UINFO2, UINFO3, UINFO4, UINFO5, UINFO6, UINFO7, UINFO8,
                            ORDERREF, AMOUNT, SOURCEINDEX, CAPIBLOCK_CREATEDBY, CAPIBLOCK_CREADEDDATE,
                            CAPIBLOCK_CREATEDHOUR, CAPIBLOCK_CREATEDMIN, CAPIBLOCK_CREATEDSEC,
                            SITEID, RECSTATUS, ORGLOGICREF, WFSTATUS, PRODTYPE, LOSTFACTOR, STATUS
                        ) VALUES (
                            @FICHENO, GETDATE(), @FTIME, 'MBT', @CYPHCODE, @ITEMREF, @UOMREF, @USETREF,
                            0, 0, 0, 0, 0, 0, 0, 0,
                            0, @AMOUNT, @SOURCEINDEX, @USERREF, GETDATE(),
                            @HOUR, @MIN, @SEC,
                            0, 0, 0, 0, 1, 0, 1
                        )";

                    // Numara cakismasinda yeni numara dene (en fazla 5).
                    bool satirEklendi = false;
                    // Up to five attempts. A number already present in the table is replaced
                    // before inserting, and an insert that still fails with SQL Server error 2601
                    // or 2627 (duplicate key in a unique index or primary key) also gets a new
                    // number. Both cases use up an attempt. Any other SQL error leaves the loop
                    // through the outer catch, and after five failed attempts an error is thrown
                    // with no row inserted.
                    for (int deneme = 0; deneme < 5 && !satirEklendi; deneme++)
                    {
                        // Once benzersizlik kontrolu
                        using (var chkCmd = new System.Data.SqlClient.SqlCommand(
                            $"SELECT COUNT(*) FROM [dbo].[LG_{firmaNo}_{donemNo}_QPRODUCT] WHERE FICHENO = @No", conn))
                        {
                            chkCmd.Parameters.AddWithValue("@No", ficheNo);
                            if (Convert.ToInt32(chkCmd.ExecuteScalar()) > 0)
                            {
                                ficheNo = GetNextIsEmriNo();
                                continue;
                            }
                        }
                        try
                        {
                        using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                        {
                            // QPRODUCT.FTIME = saat/dakika/saniye kodlamasi
                            var sim = DateTime.Now;
                            // FTIME places hour, minute and second in separate bytes above the
                            // lowest byte: 14:05:30 gives 14*16777216 + 5*65536 + 30*256 =
                            // 235216384. The same clock reading fills the separate hour, minute
                            // and second columns.
                            long fTime = sim.Hour * 0x1000000L + sim.Minute * 0x10000L + sim.Second * 0x100L;

                            cmd.Parameters.AddWithValue("@FICHENO", ficheNo);
                            cmd.Parameters.AddWithValue("@FTIME", fTime);
                            cmd.Parameters.AddWithValue("@CYPHCODE", Nokta ?? "");
                            cmd.Parameters.AddWithValue("@ITEMREF", MevcutStok.LogicalRef);
                            cmd.Parameters.AddWithValue("@UOMREF", SeciliBirim.LogicalRef);
                            cmd.Parameters.AddWithValue("@USETREF", unitSetRef);
                            cmd.Parameters.AddWithValue("@AMOUNT", Miktar);
                            cmd.Parameters.AddWithValue("@SOURCEINDEX", SeciliDepo.DepoNo);
                            cmd.Parameters.AddWithValue("@USERREF", IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0);

                            cmd.Parameters.AddWithValue("@HOUR", sim.Hour);
                            cmd.Parameters.AddWithValue("@MIN", sim.Minute);
                            cmd.Parameters.AddWithValue("@SEC", sim.Second);

                            cmd.ExecuteNonQuery();
                        }
                            satirEklendi = true;
                        }
                        catch (System.Data.SqlClient.SqlException pkEx) when (pkEx.Number == 2601 || pkEx.Number == 2627)
                        {
                            ficheNo = GetNextIsEmriNo();
                        }
                    }
                    if (!satirEklendi)
                        throw new Exception("İş emri numarası 5 denemede benzersiz üretilemedi. Lütfen tekrar deneyin.");
                }

                // Şimdi Ixvonor tarafında kayıt yapalım (Aktarildi = false)
                using (var transaction = _context.Database.BeginTransaction())
                {
                    try
                    {
                        // The local record is saved only after the ERP row exists, inside a
                        // transaction on _context. SiparisId, SiparisDetayId and MusteriId are 0,
                        // BelgeNumarasi repeats the fiche number, DonemNo is null when the session
                        // period is not numeric, and Aktarildi starts false.
                        var isEmri = new IxvonorIsEmri
                        {
                            IsEmriNo = ficheNo,
                            UretimNoktasi = Nokta ?? "",
                            PartiNo = SeciliParti?.PartiKodu ?? "",
                            SiparisId = 0, // Serbest iş emrinde sipariş yok
                            SiparisDetayId = 0,
                            StokId = MevcutStok.LogicalRef,
                            Miktar = Miktar,
                            BirimId = SeciliBirim.LogicalRef,
                            BirimKodu = SeciliBirim.BirimKodu,
                            NormalMiktar = Miktar,
                            MusteriId = 0,
                            DepoId = SeciliDepo.LogicalRef,
                            SezonId = SeciliSezon?.LogicalRef,
                            FabrikaKodu = null,
                            FirmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo,
                            DonemNo = int.TryParse(IXVONOR.Services.Auth.CurrentUserSession.SeciliDonemNo, out int dn2) ? dn2 : null,
                            // Serbest iş emri işareti: IsEmriTipi = 2
                            IsEmriTipi = (int)IsEmriTipi.Serbest,
                            SevkiyatOnay = false,
                            BeyannameOnay = false,
                            YuklemeTamamlandimi = false,
                            BelgeNumarasi = ficheNo,
                            Aktarildi = false,
                            Aktif = true,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                        };

                        _context.Set<IxvonorIsEmri>().Add(isEmri);
                        _context.SaveChanges();

                        transaction.Commit();
                    }
                    catch
                    {
                        // The rollback runs before the ERP cleanup. After the cleanup, the
                        // original exception is rethrown so the outer catch reports it as a
                        // creation failure.
                        IXVONOR.WPF.Helpers.GuvenliRollback.Dene(transaction);
                        // Remove the ERP production row inserted above so it is not left without a local record.
                        try { LogoQProductSil(ficheNo); } catch { }
                        // The unsaved work order is dropped from the context so a later save does not insert it.
                        foreach (var en in _context.ChangeTracker.Entries<IxvonorIsEmri>().Where(en => en.State == System.Data.Entity.EntityState.Added).ToList())
                            en.State = System.Data.Entity.EntityState.Detached;
                        throw;
                    }
                }

                StatusMessage = "Serbest iş emri başarıyla oluşturuldu.";
                BilgiMesajWindow.Goster("Serbest İş Emri Oluşturuldu", $"Serbest iş emri '{ficheNo}' başarıyla oluşturuldu.", BilgiMesajWindow.BilgiTipi.Basari);
                // After success only the stock, the typed code and the amount are cleared, so
                // depot, production point and season stay for the next order. Clearing MevcutStok
                // also empties units and batches through its setter.
                MevcutStok = null; // formu temizle
                TypedStokKodu = string.Empty;
                Miktar = 0;
                
                // Listeyi otomatik guncelliyoruz
                await ListeleAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
                BilgiMesajWindow.Goster("Hata", $"İş emri oluşturulurken hata oluştu: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OpenStokLookup()
        {
            try
            {
                // The lookup window receives the current stock cache. A confirmed choice is
                // applied through TypedStokKodu, so it goes through the same cache match as
                // typing. Errors while opening the window are swallowed.
                var lookup = new StokLookupWindow(_cachedStoklar);
                if (lookup.ShowDialog() == true && lookup.SelectedStok != null)
                {
                    TypedStokKodu = lookup.SelectedStok.StokKodu;
                }
            }
            catch (Exception) { }
        }

        private void Kapat()
        {
            // Closes the first open window whose DataContext is this view model; if none is found,
            // nothing happens.
            var win = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.DataContext == this);
            if (win != null) win.Close();
        }

        #endregion
    }
}
