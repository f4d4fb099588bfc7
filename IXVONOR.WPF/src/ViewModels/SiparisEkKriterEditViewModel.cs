/*
 * Backs the dialog that adds or edits one row of extra criteria for an order type. The
 * parameterless constructor prepares a new row with defaults, while the id constructor switches to
 * edit mode and loads the stored values. Initialize runs first in both constructors: it opens a
 * database context, builds the order-type combo items from the SiparisTipi enum and creates the
 * commands. Save either changes the row fetched again by id or adds a new one, calls SaveChanges,
 * and then closes the hosting window with a true dialog result. Errors are shown in a message
 * window and leave the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Edit form for the extra filter criteria of one order type. It creates or updates a single
    /// IxvonorSiparisEkKriter row.
    /// </summary>
    public class SiparisEkKriterEditViewModel : BaseViewModel
    {
        private IxvonorDbContext _context;
        private GenericRepository<IxvonorSiparisEkKriter> _repository;

        // Property şablonları
        private int? _id;
        private int _siparisTipi;
        private string _siparisDepoEkKriter;
        private string _stokEkKriter;
        private string _musteriEkKriter;
        private bool _aktif;
        /// <summary>
        /// IsEdit is true only when the view model is built with an id, which is also the only case
        /// where _id has a value. LoadData and the edit branch of Save read _id.Value and rely on
        /// this.
        /// </summary>
        private bool _isEdit;

        #region Public Properties

        public int SiparisTipi
        {
            get => _siparisTipi;
            set { _siparisTipi = value; OnPropertyChanged(nameof(SiparisTipi)); }
        }

        public string SiparisDepoEkKriter
        {
            get => _siparisDepoEkKriter;
            set { _siparisDepoEkKriter = value; OnPropertyChanged(nameof(SiparisDepoEkKriter)); }
        }

        public string StokEkKriter
        {
            get => _stokEkKriter;
            set { _stokEkKriter = value; OnPropertyChanged(nameof(StokEkKriter)); }
        }

        public string MusteriEkKriter
        {
            get => _musteriEkKriter;
            set { _musteriEkKriter = value; OnPropertyChanged(nameof(MusteriEkKriter)); }
        }

        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        public bool IsEdit
        {
            get => _isEdit;
            // TitleText is computed from IsEdit, so its change is raised here as well.
            set
            {
                _isEdit = value;
                OnPropertyChanged(nameof(IsEdit));
                OnPropertyChanged(nameof(TitleText));
            }
        }

        public string TitleText => IsEdit ? "Sipariş Ek Kriter Düzenle" : "Yeni Sipariş Ek Kriter";

        // Sipariş Tipleri - Combobox için
        public List<SiparisTipiSecenek> SiparisTipleri { get; set; }

        // Commands
        public System.Windows.Input.ICommand SaveCommand { get; set; }
        public System.Windows.Input.ICommand CancelCommand { get; set; }

        #endregion

        /// <summary>
        /// New-row mode: the order type defaults to Stok, the three criteria texts to empty
        /// strings, and Aktif to true.
        /// </summary>
        public SiparisEkKriterEditViewModel()
        {
            Initialize();
            _id = null;
            IsEdit = false;

            // Default değerler
            SiparisTipi = (int)IXVONOR.Core.Enums.SiparisTipi.Stok;
            SiparisDepoEkKriter = "";
            StokEkKriter = "";
            MusteriEkKriter = "";
            Aktif = true;
        }

        /// <summary>
        /// Edit mode: values come from the stored row. If no row has that id, the properties keep
        /// their type defaults: null texts, order type 0 and inactive.
        /// </summary>
        public SiparisEkKriterEditViewModel(int id)
        {
            Initialize();
            _id = id;
            IsEdit = true;

            LoadData();
        }

        public override Task LoadAsync() => Task.CompletedTask;



        private void Initialize()
        {
            // Connection string'den yeni DbContext oluştur
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSiparisEkKriter>(_context);

            // Sipariş Tipleri'ni yükle
            SiparisTipleri = new List<SiparisTipiSecenek>();

            // SiparisTipi enum'undan tipleri al
            foreach (IXVONOR.Core.Enums.SiparisTipi tip in Enum.GetValues(typeof(IXVONOR.Core.Enums.SiparisTipi)))
            {
                // Each enum member becomes one combo item showing its number, a dash, and the name
                // from SiparisTipiAdiGetir.
                SiparisTipleri.Add(new SiparisTipiSecenek
                {
                    Value = (int)tip,
                    DisplayText = $"{(int)tip} - {SiparisTipiAdiGetir((int)tip)}"
                });
            }

            // Sıralı liste
            SiparisTipleri = SiparisTipleri.OrderBy(x => x.Value).ToList();

            // Commands
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>SiparisTipi integer değerinden Türkçe adı (sadece 0..3).</summary>
        private static string SiparisTipiAdiGetir(int tip)
        {
            // Only the four named members get a Turkish name. Any other value shows as Bilinmiyor.
            switch (tip)
            {
                case (int)IXVONOR.Core.Enums.SiparisTipi.Stok:  return "Stok";
                case (int)IXVONOR.Core.Enums.SiparisTipi.Ihracat:  return "İhracat";
                case (int)IXVONOR.Core.Enums.SiparisTipi.Market:  return "Market";
                case (int)IXVONOR.Core.Enums.SiparisTipi.Hal:  return "Hal";
                default: return "Bilinmiyor";
            }
        }

        private void LoadData()
        {
            try
            {
                // A missing row leaves the properties unchanged. A query failure is reported in a
                // warning window instead of being thrown.
                var entity = _repository.GetById(_id.Value);
                if (entity != null)
                {
                    SiparisTipi = entity.SiparisTipi;
                    SiparisDepoEkKriter = entity.SiparisDepoEkKriter;
                    StokEkKriter = entity.StokEkKriter;
                    MusteriEkKriter = entity.MusteriEkKriter;
                    Aktif = entity.Aktif;
                }
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", "Veri yüklenirken hata: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Save()
        {
            try
            {
                // Mevcut kullanıcı ID'sini al
                var currentUser = IXVONOR.Services.Auth.CurrentUserSession.User;
                // Without a logged-in user, the user stamp is stored as 0.
                int kullaniciId = currentUser?.LogicalRef ?? 0;

                if (IsEdit)
                {
                    // The row is fetched again by id, so the form values are applied to the row as
                    // it is stored now, not to a copy from LoadData.
                    var entity = _repository.GetById(_id.Value);
                    if (entity != null)
                    {
                        entity.SiparisTipi = SiparisTipi;
                        entity.SiparisDepoEkKriter = SiparisDepoEkKriter;
                        entity.StokEkKriter = StokEkKriter;
                        entity.MusteriEkKriter = MusteriEkKriter;
                        entity.Aktif = Aktif;
                        entity.GuncellemeZamani = DateTime.Now;
                        entity.GuncelleyenKullanici = kullaniciId;
                        _repository.Update(entity);
                        StatusMessage = "Kriter güncellendi";
                    }
                    else
                    {
                        StatusMessage = "Hata: Güncellenecek kayıt bulunamadı";
                        BilgiMesajWindow.Goster("Kayıt Bulunamadı", "Güncellenecek kayıt bulunamadı; başka bir kullanıcı silmiş olabilir.", BilgiMesajWindow.BilgiTipi.Uyari);
                        return; // DialogResult true yapıp kapatma — kayıt yok, kullanıcı uyarıldı
                    }
                }
                else
                {
                    var newEntity = new IxvonorSiparisEkKriter
                    {
                        SiparisTipi = SiparisTipi,
                        SiparisDepoEkKriter = SiparisDepoEkKriter,
                        StokEkKriter = StokEkKriter,
                        MusteriEkKriter = MusteriEkKriter,
                        Aktif = Aktif,
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = kullaniciId
                    };
                    _repository.Add(newEntity);
                    StatusMessage = "Kriter eklendi";
                }

                // SaveChanges is called after either branch, before the window closes. If it
                // throws, the catch shows the error and the window stays open.
                _context.SaveChanges();
                CloseWindow(true);
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", "Kaydetme hatası: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Cancel()
        {
            CloseWindow(false);
        }

        /// <summary>
        /// Finds the open window whose DataContext is this instance, sets its DialogResult and
        /// closes it. WPF accepts DialogResult only for a window shown with ShowDialog. If no such
        /// window is found, nothing happens.
        /// </summary>
        private void CloseWindow(bool result)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.DataContext == this)
                {
                    window.DialogResult = result;
                    window.Close();
                    return;
                }
            }
        }
    }

    /// <summary>Helper class for Sipariş Tipi selection in Combobox</summary>
    public class SiparisTipiSecenek
    {
        /// <summary>
        /// Value is the enum's integer used for binding. DisplayText is the label the combo box
        /// shows.
        /// </summary>
        public int Value { get; set; }
        public string DisplayText { get; set; }
    }
}
