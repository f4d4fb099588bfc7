/*
 * Backs the add/edit dialog for one order-type criterion record (IxvonorIsEmirleriEkKriter). The
 * parameterless constructor prepares a blank record with Stok as order type and Aktif on. The int
 * constructor loads the record with that key through a context this view model creates for itself.
 * The form binds to the properties. Save copies them onto a new or freshly fetched entity, stamps
 * the audit fields with the session user, commits, and closes the window hosting this view model
 * with DialogResult true. Cancel closes it with false.
 */
using IXVONOR.Services.Auth;
using System.Configuration;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class IsEmirleriEkKriterEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Created in Initialize and kept for the view model's lifetime, so entities fetched in
        /// LoadData and Save stay tracked between calls. An entity left Added after a failed save
        /// also stays tracked.
        /// </summary>
        private IxvonorDbContext _context;
        private GenericRepository<IxvonorIsEmirleriEkKriter> _repository;

        /// <summary>
        /// Key of the edited record, null in add mode. Save reads its Value only when IsEdit is
        /// true, and the int constructor always sets both together.
        /// </summary>
        private int? _id;
        private int _siparisTipi;
        private string _siparisDepoEkKriter;
        private string _stokEkKriter;
        private string _musteriEkKriter;
        private bool _aktif;
        private bool _isEdit;

        #region Properties
        public int SiparisTipi
        {
            get { return _siparisTipi; }
            set { _siparisTipi = value; OnPropertyChanged(nameof(SiparisTipi)); }
        }

        public string SiparisDepoEkKriter
        {
            get { return _siparisDepoEkKriter; }
            set { _siparisDepoEkKriter = value; OnPropertyChanged(nameof(SiparisDepoEkKriter)); }
        }

        public string StokEkKriter
        {
            get { return _stokEkKriter; }
            set { _stokEkKriter = value; OnPropertyChanged(nameof(StokEkKriter)); }
        }

        public string MusteriEkKriter
        {
            get { return _musteriEkKriter; }
            set { _musteriEkKriter = value; OnPropertyChanged(nameof(MusteriEkKriter)); }
        }

        public bool Aktif
        {
            get { return _aktif; }
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        public bool IsEdit
        {
            get { return _isEdit; }
            // TitleText is derived from IsEdit, so its change is raised here too; otherwise the
            // dialog header would keep the old mode's text.
            set { _isEdit = value; OnPropertyChanged(nameof(IsEdit)); OnPropertyChanged(nameof(TitleText)); }
        }

        public string TitleText => IsEdit ? "İş Emri Ek Kriter Düzenle" : "Yeni İş Emri Ek Kriter";

        /// <summary>
        /// Filled once in Initialize with one option per SiparisTipi enum member, ascending by
        /// numeric value. Each option is labelled "value - name", so the Stok member shows its
        /// number followed by " - Stok".
        /// </summary>
        public System.Collections.Generic.List<SiparisTipiSecenek> SiparisTipleri { get; set; }

        public ICommand SaveCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        #endregion

        public IsEmirleriEkKriterEditViewModel()
        {
            Initialize();
            _id = null;
            IsEdit = false;
            // Add-mode defaults: the text fields start as empty strings rather than null, and new
            // records start active.
            SiparisTipi = (int)IXVONOR.Core.Enums.SiparisTipi.Stok;
            SiparisDepoEkKriter = "";
            StokEkKriter = "";
            MusteriEkKriter = "";
            Aktif = true;
        }

        /// <summary>
        /// Edit mode: LoadData runs synchronously here, so the fields are filled before the window
        /// is shown. If no row matches, they keep their defaults (type 0, null texts, Aktif false),
        /// and Save later reports the record as missing.
        /// </summary>
        public IsEmirleriEkKriterEditViewModel(int id)
        {
            Initialize();
            _id = id;
            IsEdit = true;
            LoadData();
        }

        /// <summary>
        /// Nothing is awaited here because both constructors already prepare all the data.
        /// </summary>
        public override Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Must run first in both constructors, since it creates the context and repository that
        /// LoadData and Save use and the commands the view binds to.
        /// </summary>
        private void Initialize()
        {
            // Bağlantı string'ini al
            string connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;

            // Context'i oluştur
            _context = new IxvonorDbContext(connectionString);

            // Repository'yi başlat
            _repository = new GenericRepository<IxvonorIsEmirleriEkKriter>(_context);

            // Sipariş tiplerini yükle
            SiparisTipleri = new List<SiparisTipiSecenek>();
            foreach (var item in Enum.GetValues(typeof(IXVONOR.Core.Enums.SiparisTipi)))
            {
                SiparisTipiSecenek secenek = new SiparisTipiSecenek();
                secenek.Value = (int)item;
                secenek.DisplayText = string.Format("{0} - {1}", (int)item, SiparisTipiAdiGetir((int)item));
                SiparisTipleri.Add(secenek);
            }
            SiparisTipleri = SiparisTipleri.OrderBy(x => x.Value).ToList();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Turns an enum value into its Turkish display name; any value outside the four handled
        /// members gives "Bilinmiyor".
        /// </summary>
        private static string SiparisTipiAdiGetir(int tip)
        {
            switch (tip)
            {
                case (int)IXVONOR.Core.Enums.SiparisTipi.Stok: return "Stok";
                case (int)IXVONOR.Core.Enums.SiparisTipi.Ihracat: return "İhracat";
                case (int)IXVONOR.Core.Enums.SiparisTipi.Market: return "Market";
                case (int)IXVONOR.Core.Enums.SiparisTipi.Hal: return "Hal";
                default: return "Bilinmiyor";
            }
        }

        /// <summary>
        /// A read failure only shows a warning; the form stays open with whatever fields were set
        /// before the exception.
        /// </summary>
        private void LoadData()
        {
            try
            {
                IxvonorIsEmirleriEkKriter entity = _repository.GetById(_id.Value);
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
                // The audit user is written as 0 when no one is logged in.
                int currentUserId = CurrentUserSession.User?.LogicalRef ?? 0;

                if (IsEdit)
                {
                    IxvonorIsEmirleriEkKriter entity = _repository.GetById(_id.Value);
                    if (entity != null)
                    {
                        entity.SiparisTipi = SiparisTipi;
                        entity.SiparisDepoEkKriter = SiparisDepoEkKriter;
                        entity.StokEkKriter = StokEkKriter;
                        entity.MusteriEkKriter = MusteriEkKriter;
                        entity.Aktif = Aktif;
                        entity.GuncellemeZamani = DateTime.Now;
                        entity.GuncelleyenKullanici = currentUserId;
                        _repository.Update(entity);
                        StatusMessage = "Kriter güncellendi";
                    }
                    else
                    {
                        // Returns before SaveChanges and CloseWindow, so the dialog stays open and
                        // the list behind it is not reloaded.
                        StatusMessage = "Hata: Güncellenecek kayıt bulunamadı";
                        BilgiMesajWindow.Goster("Kayıt Bulunamadı",
                            "Güncellenecek kayıt bulunamadı; başka bir kullanıcı silmiş olabilir.",
                            BilgiMesajWindow.BilgiTipi.Uyari);
                        return;
                    }
                }
                else
                {
                    IxvonorIsEmirleriEkKriter entity = new IxvonorIsEmirleriEkKriter
                    {
                        SiparisTipi = SiparisTipi,
                        SiparisDepoEkKriter = SiparisDepoEkKriter,
                        StokEkKriter = StokEkKriter,
                        MusteriEkKriter = MusteriEkKriter,
                        Aktif = Aktif,
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = currentUserId
                    };
                    // Detaches every criterion still pending insert on this context, such as one
                    // left Added when an earlier SaveChanges threw. A retried Save then inserts
                    // only the new entity instead of one row per attempt.
                    foreach (var entry in _context.ChangeTracker.Entries<IxvonorIsEmirleriEkKriter>().Where(e => e.State == EntityState.Added).ToList())
                    {
                        entry.State = EntityState.Detached;
                    }
                    _repository.Add(entity);
                    StatusMessage = "Kriter eklendi";
                }

                // One commit serves both branches. If it throws, the catch shows the error and the
                // dialog stays open for another try.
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
        /// Finds the open window whose DataContext is this view model. Setting DialogResult is only
        /// allowed on a window shown with ShowDialog, which is how the list view model opens this
        /// dialog. The value becomes that ShowDialog call's return value.
        /// </summary>
        private void CloseWindow(bool result)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.DataContext == this)
                {
                    window.DialogResult = result;
                    window.Close();
                    break;
                }
            }
        }
    }
}
