/*
 * Edits or creates a season parameter record, which pairs a season code with a document type and
 * carries four extra criteria strings, an active flag and a net-calculation flag. The
 * parameterless constructor starts a new active record, and the other constructor copies the
 * fields of a given entity. Both fill the dropdown of active seasons first, so the stored code can
 * be matched to a dropdown item. Save checks that a code is present, handles another active record
 * with the same code and document type by offering to deactivate it, then updates the row fetched
 * by LogicalRef or inserts a new one, and finally raises RequestClose. Cancel raises RequestClose
 * without saving.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class SezonParametreEditViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly GenericRepository<IxvonorSezonParametreleri> _repository;
        private IxvonorSezonParametreleri _sezonParametre;
        private string _kodu;
        private NorveliaVeLogoEvrakTipi _evrakTipi;

        public IxvonorSezonParametreleri SezonParametre
        {
            get => _sezonParametre;
            set { _sezonParametre = value; OnPropertyChanged(nameof(SezonParametre)); }
        }

        public string Kodu
        {
            get => _kodu;
            set { _kodu = value; OnPropertyChanged(nameof(Kodu)); }
        }

        /// <summary>
        /// Holds one item per active season, with the season's Kodu as DisplayText and its
        /// LogicalRef as the id Save stores.
        /// </summary>
        private ObservableCollection<SezonDisplayItem> _sezonlar = new ObservableCollection<SezonDisplayItem>();
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(nameof(Sezonlar)); }
        }

        private SezonDisplayItem _seciliSezon;
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set
            {
                _seciliSezon = value;
                OnPropertyChanged(nameof(SeciliSezon));
                // Picking a season copies its code into Kodu. Clearing the selection to null
                // leaves Kodu unchanged, so typed free text is kept.
                if (value != null)
                    Kodu = value.DisplayText;
            }
        }

        public NorveliaVeLogoEvrakTipi EvrakTipi
        {
            get => _evrakTipi;
            set { _evrakTipi = value; OnPropertyChanged(nameof(EvrakTipi)); }
        }

        /// <summary>
        /// Each read builds a new collection holding every value of the enum.
        /// </summary>
        public ObservableCollection<NorveliaVeLogoEvrakTipi> EvrakTipleri =>
            new ObservableCollection<NorveliaVeLogoEvrakTipi>(
                Enum.GetValues(typeof(NorveliaVeLogoEvrakTipi)).Cast<NorveliaVeLogoEvrakTipi>());

        private string _stokEkKriter;
        public string StokEkKriter
        {
            get => _stokEkKriter;
            set { _stokEkKriter = value; OnPropertyChanged(nameof(StokEkKriter)); }
        }

        private string _musteriEkKriter;
        public string MusteriEkKriter
        {
            get => _musteriEkKriter;
            set { _musteriEkKriter = value; OnPropertyChanged(nameof(MusteriEkKriter)); }
        }

        private string _depoEkKriter;
        public string DepoEkKriter
        {
            get => _depoEkKriter;
            set { _depoEkKriter = value; OnPropertyChanged(nameof(DepoEkKriter)); }
        }

        private string _ureticiEkKriter;
        public string UreticiEkKriter
        {
            get => _ureticiEkKriter;
            set { _ureticiEkKriter = value; OnPropertyChanged(nameof(UreticiEkKriter)); }
        }

        private bool _aktif;
        public bool Aktif
        {
            get => _aktif;
            set { _aktif = value; OnPropertyChanged(nameof(Aktif)); }
        }

        /// <summary>
        /// New records start included; in edit mode LoadFromEntity overwrites this with the stored
        /// value.
        /// </summary>
        private bool _seleNetHesabaDahil = true;
        public bool SeleNetHesabaDahil
        {
            get => _seleNetHesabaDahil;
            set { _seleNetHesabaDahil = value; OnPropertyChanged(nameof(SeleNetHesabaDahil)); }
        }

        public event Action RequestClose;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public SezonParametreEditViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSezonParametreleri>(_context);
            SezonParametre = new IxvonorSezonParametreleri();
            // Only new records start active; the edit constructor takes Aktif from the entity.
            Aktif = true;
            LoadSezonlar();
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void LoadSezonlar()
        {
            try
            {
                // Active seasons are read and sorted by code, then projected in memory into
                // display items. On any error the catch below leaves the dropdown empty, and the
                // form still works with a free-text code.
                var list = _context.Set<IxvonorSezonlar>()
                    .Where(s => s.Aktif)
                    .OrderBy(s => s.Kodu)
                    .ToList()
                    .Select(s => new SezonDisplayItem
                    {
                        LogicalRef = s.LogicalRef,
                        DisplayText = s.Kodu
                    })
                    .ToList();
                Sezonlar.Clear();
                foreach (var item in list) Sezonlar.Add(item);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Nothing loads here; both constructors do their loading synchronously.
        /// </summary>
        public override Task LoadAsync() => Task.CompletedTask;

        public SezonParametreEditViewModel(IxvonorSezonParametreleri sezonParametre)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new GenericRepository<IxvonorSezonParametreleri>(_context);
            // Keeps the entity passed in, mainly for its LogicalRef. Save edits a row fetched from
            // this view model's own context by that ref, not this object.
            SezonParametre = sezonParametre;
            LoadSezonlar();
            // Order matters: LoadSezonlar must fill Sezonlar before LoadFromEntity searches it for
            // the stored code.
            LoadFromEntity();
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void LoadFromEntity()
        {
            if (SezonParametre != null)
            {
                Kodu = SezonParametre.Kodu;
                // Writes the backing field to skip the SeciliSezon setter, which would overwrite
                // Kodu with the item's spelling. Example: stored "yaz23" matches item "YAZ23"
                // ignoring case, and Kodu stays "yaz23". If nothing matches, no season is selected
                // and Kodu keeps its stored text.
                _seciliSezon = Sezonlar.FirstOrDefault(s => string.Equals(s.DisplayText, SezonParametre.Kodu, StringComparison.OrdinalIgnoreCase));
                OnPropertyChanged(nameof(SeciliSezon));
                EvrakTipi = SezonParametre.EvrakTipi;
                StokEkKriter = SezonParametre.StokEkKriter;
                MusteriEkKriter = SezonParametre.MusteriEkKriter;
                DepoEkKriter = SezonParametre.DepoEkKriter;
                UreticiEkKriter = SezonParametre.UreticiEkKriter;
                Aktif = SezonParametre.Aktif;
                SeleNetHesabaDahil = SezonParametre.SeleNetHesabaDahil;
            }
        }

        private void Save()
        {
            // Without a code nothing is saved, and the dialog stays open with the message.
            if (string.IsNullOrWhiteSpace(Kodu))
            {
                StatusMessage = "Sezon kodu zorunludur";
                return;
            }

            // 0 is recorded as the user when no session user exists.
            var currentUserRef = CurrentUserSession.User?.LogicalRef ?? 0;

            // UI'den seçili sezonun LogicalRef'i (formda seçim yoksa free-text'tir, null kalır = genel)
            var selectedSezon = SeciliSezon ?? Sezonlar.FirstOrDefault(s => string.Equals(s.DisplayText, Kodu, StringComparison.OrdinalIgnoreCase));
            int? sezonId = selectedSezon?.LogicalRef;
            int duzenlenenRef = SezonParametre?.LogicalRef ?? 0;
            // A LogicalRef above 0 means the record already exists and is updated; anything else
            // leads to an insert.
            bool duzenlemeModu = duzenlenenRef > 0;

            // Çakışma: AKTİF ve farklı kayıt — (Kodu + EvrakTipi) eşleşiyor
            var conflict = Aktif
                ? _context.Set<IxvonorSezonParametreleri>()
                    .FirstOrDefault(x => x.Kodu == Kodu
                                      && x.EvrakTipi == EvrakTipi
                                      && x.LogicalRef != duzenlenenRef
                                      && x.Aktif)
                : null;

            if (conflict != null)
            {
                // Shows the conflicting record's stock criterion, or a placeholder when it is
                // blank, to help the user tell the two records apart.
                var mevcutKriter = string.IsNullOrWhiteSpace(conflict.StokEkKriter)
                    ? "(kriter tanımsız)"
                    : conflict.StokEkKriter;
                var soru = $"'{Kodu}' sezon kodu ve '{EvrakTipi}' evrak tipi ile başka bir AKTİF kayıt zaten mevcut " +
                           $"(kayıt ref: {conflict.LogicalRef}, stok kriteri: {mevcutKriter}).\n\n" +
                           "O kayıt PASİFLEŞTİRİLİP bu kayıt aktif olarak kaydedilsin mi?";

                // Declining saves nothing, leaves both records as they are and keeps the dialog
                // open.
                if (!OnayMesajWindow.Onayla("Kayıt Mevcut", soru, "EVET, DEVAM ET"))
                {
                    StatusMessage = "Hata: Aynı sezon kodu ve evrak tipi ile başka bir AKTİF kayıt zaten mevcut";
                    return;
                }

                // Kullanıcı EVET dedi → eski kaydı pasifleştir ve yeni kayıtla devam et
                conflict.Aktif = false;
                // The conflicting row was loaded through _context and is tracked, so this
                // deactivation is written only when a save runs on that context.
                conflict.GuncellemeZamani = DateTime.Now;
                conflict.GuncelleyenKullanici = currentUserRef;
            }

            // Edit mode fetches a fresh tracked row by LogicalRef, so changes are made on this
            // context's copy rather than on the list's detached entity.
            IxvonorSezonParametreleri existing = duzenlemeModu
                ? _context.Set<IxvonorSezonParametreleri>().FirstOrDefault(x => x.LogicalRef == duzenlenenRef)
                : null;

            // DÜZENLEME modunda kayıt bulunamadıysa, fall-through'a izin verme — hata göster
            if (duzenlemeModu && existing == null)
            {
                // The user gets both a status message and a warning dialog, and the dialog stays
                // open.
                StatusMessage = "Hata: Güncellenecek kayıt bulunamadı";
                BilgiMesajWindow.Goster("Kayıt Bulunamadı",
                    "Güncellenecek kayıt bulunamadı; başka bir kullanıcı silmiş olabilir.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            if (existing != null)
            {
                existing.Kodu = Kodu;
                existing.EvrakTipi = EvrakTipi;
                existing.SezonId = sezonId;
                // Null criteria are stored as empty strings, in both the update and insert
                // branches.
                existing.StokEkKriter = StokEkKriter ?? "";
                existing.MusteriEkKriter = MusteriEkKriter ?? "";
                existing.DepoEkKriter = DepoEkKriter ?? "";
                existing.UreticiEkKriter = UreticiEkKriter ?? "";
                existing.Aktif = Aktif;
                existing.SeleNetHesabaDahil = SeleNetHesabaDahil;
                existing.GuncellemeZamani = DateTime.Now;
                existing.GuncelleyenKullanici = currentUserRef;
                // One SaveChanges writes the edited row together with any conflicting row
                // deactivated above.
                _context.SaveChanges();
                StatusMessage = "Kayıt güncellendi";
            }
            else
            {
                var param = new IxvonorSezonParametreleri
                {
                    Kodu = Kodu,
                    SezonId = sezonId,
                    EvrakTipi = EvrakTipi,
                    StokEkKriter = StokEkKriter ?? "",
                    MusteriEkKriter = MusteriEkKriter ?? "",
                    DepoEkKriter = DepoEkKriter ?? "",
                    UreticiEkKriter = UreticiEkKriter ?? "",
                    Aktif = Aktif,
                    SeleNetHesabaDahil = SeleNetHesabaDahil,
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = currentUserRef
                };
                // The repository shares _context, so the new row is added through the same context
                // that holds any deactivated conflict.
                _repository.Add(param);
                StatusMessage = "Yeni kayıt eklendi";
            }

            // Reached only after a save has run; the validation, declined-conflict and missing-row
            // paths all return before this line.
            RequestClose?.Invoke();
        }

        private void Cancel()
        {
            // Closes without touching the database.
            RequestClose?.Invoke();
        }
    }
}
