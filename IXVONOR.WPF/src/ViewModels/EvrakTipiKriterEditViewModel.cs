/*
 * Backs the dialog for creating or editing one document-type criterion record. Each instance opens
 * its own IxvonorDbContext and repository in Initialize, which also fills the document-type combo
 * from the NorveliaVeLogoEvrakTipi enum and wires the commands. The parameterless constructor
 * prepares a blank new record. The id constructor switches to edit mode and copies the stored row
 * into the bound properties. Save either updates the re-read row or adds a new one, commits with
 * SaveChanges, and closes the hosting window with a dialog result of true so the opener can
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Configuration;
using IXVONOR.WPF;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class EvrakTipiKriterEditViewModel : BaseViewModel
    {
        private IxvonorDbContext _context;
        private GenericRepository<IxvonorEvrakTipiKriter> _repository;
        /// <summary>
        /// Set only by the id constructor; Save's edit branch reads _id.Value, so IsEdit being true
        /// and _id being non-null must stay paired.
        /// </summary>
        private int? _id;

        private int _evrakTipi;
        private string _depoEkKriter;
        private string _stokEkKriter;
        private string _musteriEkKriter;
        private bool _aktif;
        private bool _isEdit;

        #region Properties

        public int EvrakTipi
        {
            get => _evrakTipi;
            set { _evrakTipi = value; OnPropertyChanged("EvrakTipi"); }
        }

        public string DepoEkKriter
        {
            get => _depoEkKriter;
            set { _depoEkKriter = value; OnPropertyChanged("DepoEkKriter"); }
        }

        public string StokEkKriter
        {
            get => _stokEkKriter;
            set { _stokEkKriter = value; OnPropertyChanged("StokEkKriter"); }
        }

        public string MusteriEkKriter
        {
            get => _musteriEkKriter;
            set { _musteriEkKriter = value; OnPropertyChanged("MusteriEkKriter"); }
        }

        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged("Aktif"); }
        }

        public bool IsEdit
        {
            get => _isEdit;
            // Also raises TitleText, because that title is computed from IsEdit and has no setter
            // of its own to raise the notification.
            set { _isEdit = value; OnPropertyChanged("IsEdit"); OnPropertyChanged("TitleText"); }
        }

        public string TitleText => IsEdit ? "Evrak Tipi Kriter Düzenle" : "Yeni Evrak Tipi Kriter";

        #endregion

        #region Combo Sources

        public List<EvrakTipiItem> EvrakTipleri { get; set; }

        #endregion

        #region Commands

        public ICommand SaveCommand { get; set; }
        public ICommand CancelCommand { get; set; }

        #endregion

        public EvrakTipiKriterEditViewModel()
        {
            Initialize();
            _id = null;
            IsEdit = false;

            EvrakTipi = 0;
            DepoEkKriter = "";
            StokEkKriter = "";
            MusteriEkKriter = "";
            Aktif = true;
        }

        public EvrakTipiKriterEditViewModel(int id)
        {
            // Initialize must run first because LoadData reads through the repository it creates.
            Initialize();
            _id = id;
            IsEdit = true;
            LoadData();
        }

        /// <summary>
        /// Returns a finished task with no work, since the edit constructor already loads its data
        /// synchronously.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void Initialize()
        {
            // Throws if the IxvonorConnection entry is absent from the configuration file, since
            // the indexer then yields null before ConnectionString is read.
            var connStr = ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connStr);
            _repository = new GenericRepository<IxvonorEvrakTipiKriter>(_context);

            // EvrakTipi combo - NorveliaVeLogoEvrakTipi enum'undan
            EvrakTipleri = new List<EvrakTipiItem>();
            foreach (NorveliaVeLogoEvrakTipi v in Enum.GetValues(typeof(NorveliaVeLogoEvrakTipi)))
            {
                // Each item pairs the enum's integer value with a label of the form "value -
                // name"; for example, a member named A with value 3 is shown as "3 - A".
                EvrakTipleri.Add(new EvrakTipiItem
                {
                    Value = (int)v,
                    DisplayText = $"{(int)v} - {v}"
                });
            }
            // Sorting by the integer value keeps the combo in numeric order, whatever order
            // Enum.GetValues returned.
            EvrakTipleri = EvrakTipleri.OrderBy(x => x.Value).ToList();

            SaveCommand = new RelayCommand(Save, CanSave);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void LoadData()
        {
            try
            {
                // If no row has this id, the properties keep their default values (EvrakTipi 0,
                // null strings, Aktif false); a load failure is only shown as a warning and the
                // dialog still opens.
                var entity = _repository.GetById(_id.Value);
                if (entity != null)
                {
                    EvrakTipi = entity.EvrakTipi;
                    DepoEkKriter = entity.DepoEkKriter;
                    StokEkKriter = entity.StokEkKriter;
                    MusteriEkKriter = entity.MusteriEkKriter;
                    Aktif = entity.Aktif;
                }
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", $"Veri yüklenirken hata: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private bool CanSave()
        {
            // A new record starts at EvrakTipi 0, which already passes this check, so Save is
            // enabled from the start and only a negative value disables it.
            return EvrakTipi >= 0;
        }

        private void Save()
        {
            try
            {
                // Falls back to 0 as the user reference when no user is logged in.
                var userId = CurrentUserSession.User?.LogicalRef ?? 0;

                if (IsEdit)
                {
                    // The row is fetched again here rather than kept from LoadData, so a record
                    // that has disappeared since the dialog opened is caught by the else branch
                    // below.
                    var entity = _repository.GetById(_id.Value);
                    if (entity != null)
                    {
                        entity.EvrakTipi = EvrakTipi;
                        entity.DepoEkKriter = DepoEkKriter;
                        entity.StokEkKriter = StokEkKriter;
                        entity.MusteriEkKriter = MusteriEkKriter;
                        entity.Aktif = Aktif;
                        entity.GuncellemeZamani = DateTime.Now;
                        entity.GuncelleyenKullanici = userId;
                        _repository.Update(entity);
                        StatusMessage = "Kriter güncellendi";
                    }
                    else
                    {
                        StatusMessage = "Hata: Güncellenecek kayıt bulunamadı";
                        BilgiMesajWindow.Goster("Kayıt Bulunamadı", "Güncellenecek kayıt bulunamadı; başka bir kullanıcı silmiş olabilir.", BilgiMesajWindow.BilgiTipi.Uyari);
                        // Returning before SaveChanges leaves nothing committed and keeps the
                        // dialog open.
                        return;
                    }
                }
                else
                {
                    var entity = new IxvonorEvrakTipiKriter
                    {
                        EvrakTipi = EvrakTipi,
                        DepoEkKriter = DepoEkKriter,
                        StokEkKriter = StokEkKriter,
                        MusteriEkKriter = MusteriEkKriter,
                        Aktif = Aktif,
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = userId
                    };
                    _repository.Add(entity);
                    StatusMessage = "Kriter eklendi";
                }

                // A single SaveChanges commits whichever branch ran, and the window closes with
                // true only after it succeeds; an exception keeps the dialog open with the entered
                // values intact.
                _context.SaveChanges();
                CloseWindow(true);
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", $"Kaydetme hatası: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Cancel()
        {
            CloseWindow(false);
        }

        /// <summary>
        /// Finds the open window whose DataContext is this view model, sets its DialogResult so the
        /// caller's ShowDialog returns that value, and closes it; if no window matches, nothing
        /// happens.
        /// </summary>
        private void CloseWindow(bool result)
        {
            foreach (Window w in Application.Current.Windows)
            {
                if (w.DataContext == this)
                {
                    w.DialogResult = result;
                    w.Close();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Row for the document-type combo: Value is the integer the selection binds to and DisplayText
    /// is the label shown.
    /// </summary>
    public class EvrakTipiItem
    {
        public int Value { get; set; }
        public string DisplayText { get; set; }
    }
}
