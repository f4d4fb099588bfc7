/*
 * Shows one work order (IxvonorIsEmri) and lets a few of its fields be edited. LoadAsync must be
 * called after construction. On a background thread it reads the stock and customer lists from the
 * ERP views and finds the work order, its order master and its movements in the local context,
 * then pushes the display values to the properties on the UI thread. Editing is allowed only when
 * the order is neither transferred nor has movements. Duzenle enters edit mode, Kaydet writes back
 * production point, batch number and quantity, and IptalAsync leaves edit mode by reloading.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;



namespace IXVONOR.WPF.ViewModels
{
    public class IsEmriDetayViewModel : BaseViewModel
    {
        /// <summary>
        /// Created here and used both on the background thread in LoadIsEmriDetayAsync and on the
        /// UI thread in Kaydet.
        /// </summary>
        private readonly IxvonorDbContext _context;
        /// <summary>
        /// Key of the work order; every lookup in this class goes by it.
        /// </summary>
        private readonly int _isEmriLogicalRef;

        private string _isEmriNo;
        private string _uretimNoktasi;
        private string _partiNo;
        private string _belgeNumarasi;
        private DateTime _kayitTarihi;
        private string _siparisNo;
        private string _musteriUnvan;
        private string _stokKodu;
        private string _stokAdi;
        private double _miktar;
        private string _birimKodu;
        private bool _isEditMode;
        /// <summary>
        /// Set only by LoadIsEmriDetayAsync; it gates DuzenleCommand.
        /// </summary>
        private bool _canEdit;
        private string _isEmriTipiAdi;
        private string _logoFisNo;
        private bool _aktarildi;

        public bool IsEditMode
        {
            get { return _isEditMode; }
            set { _isEditMode = value; OnPropertyChanged(nameof(IsEditMode)); OnPropertyChanged(nameof(IsReadOnly)); }
        }

        /// <summary>
        /// Derived from IsEditMode, whose setter raises the change for both, so read-only bindings
        /// follow the mode.
        /// </summary>
        public bool IsReadOnly => !IsEditMode;

        public bool CanEdit
        {
            get { return _canEdit; }
            set { _canEdit = value; OnPropertyChanged(nameof(CanEdit)); }
        }

        public string IsEmriTipiAdi
        {
            get { return _isEmriTipiAdi; }
            set { _isEmriTipiAdi = value; OnPropertyChanged(nameof(IsEmriTipiAdi)); }
        }

        public string LogoFisNo
        {
            get { return _logoFisNo; }
            set { _logoFisNo = value; OnPropertyChanged(nameof(LogoFisNo)); }
        }

        public bool Aktarildi
        {
            get { return _aktarildi; }
            set { _aktarildi = value; OnPropertyChanged(nameof(Aktarildi)); }
        }

        public string IsEmriNo
        {
            get { return _isEmriNo; }
            set { _isEmriNo = value; OnPropertyChanged(nameof(IsEmriNo)); }
        }

        public string UretimNoktasi
        {
            get { return _uretimNoktasi; }
            set { _uretimNoktasi = value; OnPropertyChanged(nameof(UretimNoktasi)); }
        }

        public string PartiNo
        {
            get { return _partiNo; }
            set { _partiNo = value; OnPropertyChanged(nameof(PartiNo)); }
        }

        public string BelgeNumarasi
        {
            get { return _belgeNumarasi; }
            set { _belgeNumarasi = value; OnPropertyChanged(nameof(BelgeNumarasi)); }
        }

        public DateTime KayitTarihi
        {
            get { return _kayitTarihi; }
            set { _kayitTarihi = value; OnPropertyChanged(nameof(KayitTarihi)); }
        }

        public string SiparisNo
        {
            get { return _siparisNo; }
            set { _siparisNo = value; OnPropertyChanged(nameof(SiparisNo)); }
        }

        public string MusteriUnvan
        {
            get { return _musteriUnvan; }
            set { _musteriUnvan = value; OnPropertyChanged(nameof(MusteriUnvan)); }
        }

        public string StokKodu
        {
            get { return _stokKodu; }
            set { _stokKodu = value; OnPropertyChanged(nameof(StokKodu)); }
        }

        public string StokAdi
        {
            get { return _stokAdi; }
            set { _stokAdi = value; OnPropertyChanged(nameof(StokAdi)); }
        }

        public double Miktar
        {
            get { return _miktar; }
            set { _miktar = value; OnPropertyChanged(nameof(Miktar)); }
        }

        public string BirimKodu
        {
            get { return _birimKodu; }
            set { _birimKodu = value; OnPropertyChanged(nameof(BirimKodu)); }
        }

        public ICommand KapatCommand { get; }
        public ICommand DuzenleCommand { get; }
        public ICommand KaydetCommand { get; }
        public ICommand IptalCommand { get; }

        public IsEmriDetayViewModel(int isEmriLogicalRef)
        {
            _isEmriLogicalRef = isEmriLogicalRef;
            // Bağlantı string'ini al
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;

            // Context'i oluştur
            _context = new IxvonorDbContext(connectionString);

            KapatCommand = new RelayCommand(Kapat);
            // Kaydet and Iptal are enabled only in edit mode, and Duzenle only when the loaded
            // order is still editable.
            DuzenleCommand = new RelayCommand(Duzenle, () => CanEdit);
            KaydetCommand = new RelayCommand(Kaydet, () => IsEditMode);
            // The async method is wrapped in a lambda so the command can await the reload before
            // setting the status text.
            IptalCommand = new RelayCommand(async () => await IptalAsync(), () => IsEditMode);
        }

        /// <summary>
        /// IsBusy is reset in finally, so the busy state clears even when loading throws.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "İş emri detayı yükleniyor...";

            try
            {
                await LoadIsEmriDetayAsync();
                StatusMessage = "Hazır";
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task LoadIsEmriDetayAsync()
        {
            // All database and ERP reads run on a thread-pool thread; the properties are assigned
            // later through the dispatcher.
            await Task.Run(() =>
            {
                try
                {
                    // The ERP views are read over the session connection string, not
                    // IxvonorConnection, so they may be on a different server or database.
                    var connectionString = CurrentUserSession.ConnectionString;
                    // The number is put into the view name as a suffix, for example 126 becomes
                    // VIEW_IXVONOR_STOKLAR_126. 126 is the fallback used when no company is
                    // selected.
                    var donemNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                    // Both lists are read in full so that the work order's StokId and MusteriId
                    // can be matched to codes and names in memory.
                    var stokListesi = new System.Collections.Generic.List<StokDto>();
                    var musteriListesi = new System.Collections.Generic.List<MusteriDisplayItem>();

                    // --- Logo VIEW'lardan Stok/Müşteri map ---
                    using (var connLogo = new System.Data.SqlClient.SqlConnection(connectionString))
                    {
                        connLogo.Open();
                        // LOGICALREF is converted with Convert.ToInt32, so a DBNull value there
                        // throws and is handled by the catch at the end of this lambda.
                        using (var cmdStok = new System.Data.SqlClient.SqlCommand(
                            $@"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{donemNo} ORDER BY STOKKODU", connLogo))
                        using (var reader = cmdStok.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                stokListesi.Add(new StokDto
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    StokKodu = reader["STOKKODU"]?.ToString(),
                                    StokAdi = reader["STOKADI"]?.ToString()
                                });
                            }
                        }

                        using (var cmdMusteri = new System.Data.SqlClient.SqlCommand(
                            $@"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{donemNo} ORDER BY KODU", connLogo))
                        using (var reader = cmdMusteri.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                musteriListesi.Add(new MusteriDisplayItem
                                {
                                    LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                    Kodu = reader["KODU"]?.ToString(),
                                    Unvan = reader["UNVAN"]?.ToString()
                                });
                            }
                        }
                    }

                    // --- Lokal DB'den İş Emri bul ---
                    var isEmri = _context.Set<IxvonorIsEmri>()
                        .FirstOrDefault(ie => ie.LogicalRef == _isEmriLogicalRef);

                    // When the order is missing, the properties keep their previous values and
                    // only the status text changes.
                    if (isEmri == null)
                    {
                        StatusMessage = "İş emri bulunamadı.";
                        return;
                    }

                    // --- ID→Değer Map ---
                    var stok = stokListesi.FirstOrDefault(s => s.LogicalRef == isEmri.StokId);
                    var siparisMaster = _context.Set<IxvonorSiparisMaster>()
                        .FirstOrDefault(sm => sm.LogicalRef == isEmri.SiparisId);
                    var musteri = musteriListesi.FirstOrDefault(m => m.LogicalRef == isEmri.MusteriId);

                    // --- Hareket kontrolü (aktarım engeli) ---
                    bool hareketVar = _context.Set<IxvonorHareketler>()
                        .Any(h => h.IsEmriId == isEmri.LogicalRef);

                    // --- CanEdit ---
                    bool canEdit = !isEmri.Aktarildi && !hareketVar;

                    // The bound properties are assigned through the dispatcher so they change on
                    // the UI thread. Invoke blocks until this is done, so the task completes only
                    // after the values are set.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsEmriNo = isEmri.IsEmriNo;
                        UretimNoktasi = isEmri.UretimNoktasi;
                        PartiNo = isEmri.PartiNo;
                        BelgeNumarasi = isEmri.BelgeNumarasi;
                        KayitTarihi = isEmri.KayitZamani;
                        SiparisNo = siparisMaster?.FisNo ?? "";
                        MusteriUnvan = musteri?.Unvan ?? "";
                        StokKodu = stok?.StokKodu ?? "";
                        StokAdi = stok?.StokAdi ?? "";
                        Miktar = isEmri.Miktar;
                        BirimKodu = isEmri.BirimKodu;
                        LogoFisNo = isEmri.LogoFisNo;
                        Aktarildi = isEmri.Aktarildi;
                        CanEdit = canEdit;
                        // Every reload, including the one from IptalAsync, ends in view mode.
                        IsEditMode = false;

                        // IsEmriTipiAdi - tipi sayısal kodla göster
                        string tipAdi = System.Enum.IsDefined(typeof(IXVONOR.Core.Enums.IsEmriTipi), isEmri.IsEmriTipi)
                            ? (isEmri.IsEmriTipi == (int)IXVONOR.Core.Enums.IsEmriTipi.SipariseBagli ? "Siparişe Bağlı" : "Serbest")
                            : "Bilinmiyor";
                        // A defined SipariseBagli value reads "Siparişe Bağlı", any other defined
                        // value reads "Serbest", and an undefined one reads "Bilinmiyor". The
                        // numeric code always comes first, as in "code - Serbest".
                        IsEmriTipiAdi = $"{isEmri.IsEmriTipi} - {tipAdi}";
                    });
                }
                catch (Exception ex)
                {
                    StatusMessage = "Hata: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Leaves the page by asking the main window's view model to show the work order list. If
        /// the main window's DataContext is not a MainWindowViewModel, nothing happens.
        /// </summary>
        private void Kapat()
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            var mainVM = mainWindow.DataContext as MainWindowViewModel;
            mainVM?.NavigateToIsEmirleri();
        }

        private void Duzenle()
        {
            IsEditMode = true;
            StatusMessage = "Düzenleme modu aktif";
        }

        private void Kaydet()
        {
            try
            {
                // Re-reads the order from _context instead of keeping the instance found during
                // loading.
                var isEmri = _context.Set<IxvonorIsEmri>()
                    .FirstOrDefault(ie => ie.LogicalRef == _isEmriLogicalRef);
                if (isEmri == null)
                {
                    StatusMessage = "İş emri bulunamadı.";
                    return;
                }

                // Only these three fields and the audit stamps are written back; the other
                // displayed values are not copied to the entity.
                isEmri.UretimNoktasi = UretimNoktasi;
                isEmri.PartiNo = PartiNo;
                isEmri.Miktar = Miktar;
                isEmri.GuncellemeZamani = DateTime.Now;
                // The audit user is 0 when no one is logged in.
                isEmri.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                _context.SaveChanges();
                // Edit mode ends only after SaveChanges succeeds; on failure the form stays
                // editable with the user's values and the error in the status text.
                IsEditMode = false;
                StatusMessage = "İş emri güncellendi.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Edits made since Duzenle live only in the view-model properties until Kaydet copies
        /// them. Reloading therefore replaces them with the entity's values and also re-reads the
        /// ERP lists.
        /// </summary>
        private async Task IptalAsync()
        {
            IsEditMode = false;
            await LoadIsEmriDetayAsync(); // Orijinal verileri geri yükle
            StatusMessage = "Düzenleme iptal edildi.";
        }
    }
}
