/*
 * Lists active sales orders and, for the selected order, its active lines, both through generic
 * repositories over one Entity Framework context built from the IxvonorConnection config string.
 * Selecting an order in SelectedMaster reloads the line list at once on the calling thread. The
 * delete commands soft-delete through the repository with the current user's reference (0 when
 * there is no user) and then drop the item from the bound list. The add and edit commands only put
 * a message in StatusMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class SiparisViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        /// <summary>
        /// Both repositories are built on _context, so changes tracked for orders and for lines
        /// pass through the same context.
        /// </summary>
        private readonly GenericRepository<IxvonorSiparisMaster> _masterRepo;
        private readonly GenericRepository<IxvonorSiparisDetay> _detayRepo;
        
        public ObservableCollection<IxvonorSiparisMaster> SiparisMasterList { get; set; }
        public ObservableCollection<IxvonorSiparisDetay> SiparisDetayList { get; set; }
        
        private IxvonorSiparisMaster _selectedMaster;
        public IxvonorSiparisMaster SelectedMaster
        {
            get => _selectedMaster;
            // Each assignment, even of the same order again, reloads that order's lines.
            set { _selectedMaster = value; OnPropertyChanged(); LoadDetaylar(); }
        }

        private IxvonorSiparisDetay _selectedDetay;
        public IxvonorSiparisDetay SelectedDetay
        {
            get => _selectedDetay;
            set { _selectedDetay = value; OnPropertyChanged(); }
        }

        public ICommand AddMasterCommand { get; }
        public ICommand EditMasterCommand { get; }
        public ICommand DeleteMasterCommand { get; }
        public ICommand AddDetayCommand { get; }
        public ICommand EditDetayCommand { get; }
        public ICommand DeleteDetayCommand { get; }
        public ICommand RefreshCommand { get; }

        public SiparisViewModel()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _masterRepo = new GenericRepository<IxvonorSiparisMaster>(_context);
            _detayRepo = new GenericRepository<IxvonorSiparisDetay>(_context);
            SiparisMasterList = new ObservableCollection<IxvonorSiparisMaster>();
            SiparisDetayList = new ObservableCollection<IxvonorSiparisDetay>();

            AddMasterCommand = new RelayCommand(AddMaster);
            // Editing and deleting an order are enabled only while an order is selected.
            EditMasterCommand = new RelayCommand(EditMaster, CanEditMaster);
            DeleteMasterCommand = new RelayCommand(DeleteMaster, CanEditMaster);
            AddDetayCommand = new RelayCommand(AddDetay, CanEditDetay);
            EditDetayCommand = new RelayCommand(EditDetay, CanEditDetay);
            DeleteDetayCommand = new RelayCommand(DeleteDetay, CanEditDetay);
            RefreshCommand = new RelayCommand(async () => await LoadAsync());
        }

        /// <summary>
        /// The order query runs on a thread-pool thread, and the await resumes on the calling
        /// context to refill the bound collection. The count in the status message therefore covers
        /// only active orders.
        /// </summary>
        public override async Task LoadAsync()
        {
            IsBusy = true;
            StatusMessage = "Siparişler yükleniyor...";

            try
            {
                var masterler = await Task.Run(() => _masterRepo.GetAll().Where(m => m.Aktif).ToList());

                SiparisMasterList.Clear();
                foreach (var m in masterler)
                {
                    SiparisMasterList.Add(m);
                }

                StatusMessage = $"{SiparisMasterList.Count} sipariş yüklendi";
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
        /// Like the order list, lines are filtered on Aktif here, so soft-deleted lines do not
        /// appear after a reload.
        /// </summary>
        private void LoadDetaylar()
        {
            if (SelectedMaster == null)
            {
                SiparisDetayList.Clear();
                return;
            }

            // Lines are matched to the order by comparing their SiparisId with the order's
            // LogicalRef.
            var detaylar = _detayRepo.GetAll().Where(d => d.SiparisId == SelectedMaster.LogicalRef && d.Aktif).ToList();

            SiparisDetayList.Clear();
            foreach (var d in detaylar)
            {
                SiparisDetayList.Add(d);
            }
        }

        private void AddMaster()
        {
            StatusMessage = "Yeni sipariş ekleme ekranı açılacak";
        }

        private void EditMaster()
        {
            if (SelectedMaster == null) return;
            StatusMessage = $"Sipariş düzenleniyor: {SelectedMaster.FisNo}";
        }

        private void DeleteMaster()
        {
            if (SelectedMaster == null) return;

            // The order is soft-deleted in the repository and then taken out of the bound list, so
            // it disappears without a reload; its lines are cleared from view as well.
            _masterRepo.SoftDelete(SelectedMaster.LogicalRef, CurrentUserSession.User?.LogicalRef ?? 0);
            SiparisMasterList.Remove(SelectedMaster);
            SiparisDetayList.Clear();
            StatusMessage = "Sipariş pasif edildi";
        }

        private void AddDetay()
        {
            if (SelectedMaster == null) return;
            StatusMessage = "Yeni detay ekleme ekranı açılacak";
        }

        private void EditDetay()
        {
            if (SelectedDetay == null) return;
            StatusMessage = "Detay düzenleniyor";
        }

        private void DeleteDetay()
        {
            if (SelectedDetay == null) return;

            // Same pattern as for orders: the line is soft-deleted with the current user's
            // reference, then removed from the bound list without a reload.
            _detayRepo.SoftDelete(SelectedDetay.LogicalRef, CurrentUserSession.User?.LogicalRef ?? 0);
            SiparisDetayList.Remove(SelectedDetay);
            StatusMessage = "Detay pasif edildi";
        }

        /// <summary>
        /// Feeds CanExecute for the order edit and delete commands; the line commands use the
        /// predicate below.
        /// </summary>
        private bool CanEditMaster() => SelectedMaster != null;
        private bool CanEditDetay() => SelectedDetay != null;
    }
}
