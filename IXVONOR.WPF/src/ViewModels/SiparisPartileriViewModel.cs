/*
 * Lets a user attach lot codes to approved, active sales orders and withdraw them again. LoadAsync
 * first fills customer and stock caches straight from per-firm SQL views over CurrentUserSession's
 * connection. ListeleAsync then reads orders through the Entity Framework context and fills in
 * customer code and title from that cache in memory. Choosing an order in SeciliSiparis reloads
 * its active lots. Ekle saves a new lot and, in the same transaction, opens a depot lot card for
 * each stock on the order's active lines, while Sil only marks a lot inactive. One context lives
 * for the whole view model and every command uses it, so failed changes are detached before a
 * later save can pick them up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using System.Configuration;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Flat row for the order grid: order fields copied from SiparisMaster, plus customer code and
    /// title filled in later from the customer cache. Its auto-properties do not raise
    /// PropertyChanged, so values have to be set before the row is shown, as ListeleAsync does
    /// before it adds rows to the collection.
    /// </summary>
    public class SiparisDisplayItem : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public int LogicalRef { get; set; }
        public string FisNo { get; set; }
        public string BelgeNo { get; set; }
        public int MusteriId { get; set; }
        public DateTime Tarih { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
    }

    /// <summary>
    /// State is kept on two linked levels: the chosen order drives the lot list, and the chosen lot
    /// drives whether SilCommand is enabled.
    /// </summary>
    public class SiparisPartileriViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private ObservableCollection<SiparisDisplayItem> _acikSiparisler;
        private ObservableCollection<IxvonorSiparisPartiler> _siparisPartileri;
        private SiparisDisplayItem _seciliSiparis;
        private IxvonorSiparisPartiler _seciliSiparisParti;
        private string _yeniPartiKodu;
        /// <summary>
        /// Filled by LoadStokCache; if that load fails, it keeps its previous value, which is null
        /// before the first success.
        /// </summary>
        private List<StokDto> _cachedStoklar;
        /// <summary>
        /// Customer cache that ListeleAsync searches for codes and titles; if LoadMusteriler fails,
        /// it keeps its previous value (null at first), and then every order shows empty customer
        /// fields.
        /// </summary>
        private List<MusteriDisplayItem> _musteriler;
        
        public ObservableCollection<SiparisDisplayItem> AcikSiparisler
        {
            get => _acikSiparisler;
            set
            {
                _acikSiparisler = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<IxvonorSiparisPartiler> SiparisPartileri
        {
            get => _siparisPartileri;
            set
            {
                _siparisPartileri = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Setting an order also raises the two derived properties and synchronously reloads its
        /// lots on the calling thread. Clearing it empties the lot list and the lot selection,
        /// which disables SilCommand.
        /// </summary>
        public SiparisDisplayItem SeciliSiparis
        {
            get => _seciliSiparis;
            set
            {
                _seciliSiparis = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SecilenSiparisNumarasi));
                OnPropertyChanged(nameof(IsOrderSelected));
                if (_seciliSiparis != null)
                {
                    LoadSiparisPartileri();
                }
                else
                {
                    SiparisPartileri?.Clear();
                    SeciliSiparisParti = null;
                }
            }
        }

        public IxvonorSiparisPartiler SeciliSiparisParti
        {
            get => _seciliSiparisParti;
            set
            {
                _seciliSiparisParti = value;
                OnPropertyChanged();
            }
        }

        public string YeniPartiKodu
        {
            get => _yeniPartiKodu;
            set
            {
                _yeniPartiKodu = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Falls back to a fixed label when nothing is selected; it refreshes only because the
        /// SeciliSiparis setter raises its name.
        /// </summary>
        public string SecilenSiparisNumarasi => SeciliSiparis?.FisNo ?? "Sipariş seçilmedi";

        public bool IsOrderSelected => SeciliSiparis != null;

        public ICommand ListeleCommand { get; }
        public ICommand EkleCommand { get; }
        public ICommand SilCommand { get; }
        public ICommand KapatCommand { get; }

        /// <summary>
        /// The permission check runs first, so an unauthorized user gets an exception from the
        /// constructor before any context is created.
        /// </summary>
        public SiparisPartileriViewModel()
        {
            // Yetki Kontrolü
            if (!PermissionService.HasPermission("SiparisPartileri"))
            {
                throw new UnauthorizedAccessException("Sipariş partileri yönetimi yetkiniz yok.");
            }

            // The context uses the IxvonorConnection string from the config file, while the cache
            // loaders use CurrentUserSession.ConnectionString; the two connection strings come
            // from different sources.
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            AcikSiparisler = new ObservableCollection<SiparisDisplayItem>();
            SiparisPartileri = new ObservableCollection<IxvonorSiparisPartiler>();

            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            // Adding is enabled only with an order selected and a non-blank lot code; deleting
            // only with a lot selected.
            EkleCommand = new RelayCommand(Ekle, () => SeciliSiparis != null && !string.IsNullOrWhiteSpace(YeniPartiKodu));
            SilCommand = new RelayCommand(Sil, () => SeciliSiparisParti != null);
            KapatCommand = new RelayCommand(Kapat);
        }

        /// <summary>
        /// Both caches are filled one after the other on a thread-pool thread before the order list
        /// is built, because ListeleAsync looks customers up in _musteriler. The loaders swallow
        /// their own errors and ListeleAsync handles its own, so this catch mostly sees failures
        /// from Task.Run itself.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Önbellek yükleniyor...";
            try
            {
                await Task.Run(() =>
                {
                    LoadStokCache();
                    LoadMusteriler();
                });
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

        private void LoadStokCache()
        {
            try
            {
                var connectionString = CurrentUserSession.ConnectionString;
                // Without a selected firm the number falls back to 126, and the view name is built
                // from it; firm 126, for example, reads VIEW_IXVONOR_STOKLAR_126.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                var list = new List<StokDto>();
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string query = $"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{firmaNo} ORDER BY STOKKODU";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A null cell arrives as DBNull, whose ToString gives an empty
                                // string, so code and name come out empty rather than null. A null
                                // LOGICALREF makes Convert.ToInt32 throw, and the whole load is
                                // dropped.
                                list.Add(new StokDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString()
                                });
                            }
                        }
                    }
                }
                // The list is assigned only after every row has been read, so a failure partway
                // through leaves the previous cache untouched.
                _cachedStoklar = list;
            }
            catch (Exception)
            {
            }
        }

        private void LoadMusteriler()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                string viewName = $"VIEW_IXVONOR_MUSTERILER_{firmaNo}";
                var list = new List<MusteriDisplayItem>();
                
                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    string query = "SELECT LOGICALREF, KODU, UNVAN FROM " + viewName + " WHERE UNVAN IS NOT NULL ORDER BY KODU";
                    using (var cmd = new System.Data.SqlClient.SqlCommand(query, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(new MusteriDisplayItem
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    Kodu = reader["KODU"]?.ToString(),
                                    Unvan = reader["UNVAN"]?.ToString()
                                });
                            }
                        }
                    }
                }
                // Same rule as the stock cache: the list is replaced only after a complete read,
                // and rows with a null UNVAN never reach it.
                _musteriler = list;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The EF query and the customer lookup run on a thread-pool thread. Only orders that are
        /// both approved (Onay) and active are listed, newest date first.
        /// </summary>
        public async Task ListeleAsync()
        {
            IsBusy = true;
            StatusMessage = "Siparişler listeleniyor...";

            try
            {
                await Task.Run(() =>
                {
                    var pending = _context.SiparisMaster
                        .Where(master => master.Onay && master.Aktif)
                        .OrderByDescending(master => master.Tarih)
                        .Select(master => new SiparisDisplayItem
                        {
                            LogicalRef = master.LogicalRef,
                            FisNo = master.FisNo,
                            BelgeNo = master.BelgeNo,
                            MusteriId = master.MusteriId,
                            Tarih = master.Tarih
                        })
                        .ToList();

                    foreach (var p in pending)
                    {
                        // Searches the customer cache once per order; an order whose customer is
                        // not cached, or a null cache, gets empty strings rather than null.
                        var m = _musteriler?.FirstOrDefault(c => c.LogicalRef == p.MusteriId);
                        p.MusteriKodu = m?.Kodu ?? "";
                        p.MusteriUnvan = m?.Unvan ?? "";
                    }

                    // AcikSiparisler is bound to the UI, so it is cleared and refilled through the
                    // dispatcher rather than from the worker thread; the selected order is not
                    // reassigned here.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        AcikSiparisler.Clear();
                        foreach (var p in pending)
                        {
                            AcikSiparisler.Add(p);
                        }
                    });
                });

                // Reached only after the worker finishes; any exception from the query or the
                // dispatcher call lands in the catch and is shown in StatusMessage rather than
                // rethrown.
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
        /// Runs synchronously on the caller's thread, from the SeciliSiparis setter and after an
        /// add or delete. Only lots with Aktif true are shown, so a lot withdrawn by Sil disappears
        /// here.
        /// </summary>
        private void LoadSiparisPartileri()
        {
            if (SeciliSiparis == null)
            {
                SiparisPartileri.Clear();
                SeciliSiparisParti = null;
                return;
            }

            try
            {
                var partiler = _context.Set<IxvonorSiparisPartiler>()
                    .Where(p => p.SiparisId == SeciliSiparis.LogicalRef && p.Aktif == true)
                    .ToList();

                SiparisPartileri.Clear();
                foreach (var parti in partiler)
                {
                    // SiparisNo is filled in memory from the selected order's FisNo so the grid
                    // can show it.
                    parti.SiparisNo = SeciliSiparis.FisNo;
                    SiparisPartileri.Add(parti);
                }

                // The first lot becomes the selection, or null when the order has none, which also
                // decides whether SilCommand is enabled.
                SeciliSiparisParti = SiparisPartileri.FirstOrDefault();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Order of work: insert the order lot and save, then query the order's active detail lines
        /// and add any missing depot lot cards, then save again and commit. Both saves sit inside
        /// one transaction, so a failure while creating cards also rolls back the order lot.
        /// </summary>
        private void Ekle()
        {
            if (SeciliSiparis == null || string.IsNullOrWhiteSpace(YeniPartiKodu))
            {
                Views.BilgiMesajWindow.Goster("Hata", "Lütfen bir sipariş seçin ve parti kodu girin.", Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            IsBusy = true;
            StatusMessage = "Parti ekleniyor...";

            try
            {
                using (var transaction = _context.Database.BeginTransaction())
                {
                    IxvonorSiparisPartiler yeniParti = null;
                    try
                    {
                        yeniParti = new IxvonorSiparisPartiler
                        {
                            SiparisId = SeciliSiparis.LogicalRef,
                            PartiKodu = YeniPartiKodu.Trim(),
                            Aktif = true,
                            KayitZamani = DateTime.Now,
                            KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                        };

                        // This first SaveChanges writes the order lot inside the transaction; it
                        // stays uncommitted until the Commit below.
                        _context.Set<IxvonorSiparisPartiler>().Add(yeniParti);
                        _context.SaveChanges();

                        // Sipariş detaylarındaki stoklar için Depo Parti Kartı otomatik olarak aç
                            var siparisDetaylari = _context.SiparisDetay
                                .Where(d => d.SiparisId == SeciliSiparis.LogicalRef && d.Aktif)
                                .ToList();

                            int eklenenKart = 0;
                            int mevcutKart = 0;

                        // Cards are keyed by stock and trimmed lot code. Local is checked first
                        // because a DbSet query goes to the database and does not see cards added
                        // earlier in this loop. Example: active lines for stocks 5, 5 and 7 with
                        // no existing cards add two cards and count one as already present.
                        foreach (var detay in siparisDetaylari)
                        {
                                // Bu siparis için parti giriliş olacağında otomatik deponun da parti kartını giriyorum
                                var mevcutParti = _context.Set<IxvonorPartiler>().Local
                                    .FirstOrDefault(p => p.StokId == detay.StokId && p.PartiKodu == YeniPartiKodu.Trim())
                                    ?? _context.Set<IxvonorPartiler>()
                                    .FirstOrDefault(p => p.StokId == detay.StokId && p.PartiKodu == YeniPartiKodu.Trim());

                                if (mevcutParti == null)
                                {
                                    var yeniPartiKarti = new IxvonorPartiler
                                    {
                                        StokId = detay.StokId,
                                        PartiKodu = YeniPartiKodu.Trim(),
                                        Aktif = true,
                                        KayitZamani = DateTime.Now,
                                        KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                                    };

                                    _context.Set<IxvonorPartiler>().Add(yeniPartiKarti);
                                    eklenenKart++;
                                }
                                else
                                {
                                    mevcutKart++;
                                }
                        }

                        _context.SaveChanges();
                        transaction.Commit();

                        // With 2 new cards and 1 existing, the message reads '... 2 yeni parti
                        // kartı oluşturuldu. 1 parti zaten mevcuttu.'; the second sentence is left
                        // out when no card already existed.
                        StatusMessage = $"Parti başarıyla eklendi. {eklenenKart} yeni parti kartı oluşturuldu.{(mevcutKart > 0 ? $" {mevcutKart} parti zaten mevcuttu." : "")}";
                        Views.BilgiMesajWindow.Goster("Başarılı", StatusMessage, Views.BilgiMesajWindow.BilgiTipi.Basari);
                        YeniPartiKodu = "";
                        LoadSiparisPartileri();
                    }
                    catch
                    {
                        // The context lives as long as the view model, so after the rollback every
                        // Added entry and every tracked IxvonorPartiler is detached; otherwise the
                        // next SaveChanges from any command would try to insert them again. The
                        // exception is then rethrown to the outer handler, which shows the
                        // message.
                        Helpers.GuvenliRollback.Dene(transaction);
                        foreach (var entry in _context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added || e.Entity is IxvonorPartiler).ToList())
                        {
                            entry.State = EntityState.Detached;
                        }
                        // yeniParti was already saved before the failure, so its state is no
                        // longer Added and the filter above skips it; it is detached separately
                        // here.
                        if (yeniParti != null)
                        {
                            _context.Entry(yeniParti).State = EntityState.Detached;
                        }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hata: {ex.Message}";
                Views.BilgiMesajWindow.Goster("Hata", "Parti eklenirken hata oluştu: " + ex.Message, Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A lot is never removed. Inside a transaction it is re-read by key, marked inactive with
        /// update time and user, and saved, and the list reload then hides it. If the row is not
        /// found, the transaction commits with no change.
        /// </summary>
        private void Sil()
        {
            if (SeciliSiparisParti == null) return;

            var result = Views.OnayMesajWindow.Onayla("Onay", $"'{SeciliSiparisParti.PartiKodu}' partisini silmek istediğinize emin misiniz?", "EVET, SİL");

            if (result)
            {
                IsBusy = true;
                StatusMessage = "Parti siliniyor...";

                try
                {
                    using (var transaction = _context.Database.BeginTransaction())
                    {
                        try
                        {
                            // The lookup uses the selected lot's key; because that entity is
                            // already tracked by the same context, EF returns the same instance,
                            // so the grid's item itself is changed.
                            var parti = _context.Set<IxvonorSiparisPartiler>().FirstOrDefault(p => p.LogicalRef == SeciliSiparisParti.LogicalRef);
                            
                            if (parti != null)
                            {
                                parti.Aktif = false;
                                parti.GuncellemeZamani = DateTime.Now;
                                parti.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                                _context.SaveChanges();
                            }

                            transaction.Commit();
                            StatusMessage = "Parti başarıyla silindi.";
                            LoadSiparisPartileri();
                        }
                        catch
                        {
                            Helpers.GuvenliRollback.Dene(transaction);
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Hata: {ex.Message}";
                    Views.BilgiMesajWindow.Goster("Hata", "Parti silinirken hata oluştu: " + ex.Message, Views.BilgiMesajWindow.BilgiTipi.Uyari);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        private void Kapat()
        {
            // The view model finds its own host window by comparing DataContext, since it holds no
            // reference to the view.
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
            // Ana pencerenin ortasında açıldığında kapatılacak pencere yok: Dashboard'a dön.
            if (window != null) window.Close();
            else (Application.Current.MainWindow?.DataContext as MainWindowViewModel)?.NavigateToDashboard();
        }
    }
}
