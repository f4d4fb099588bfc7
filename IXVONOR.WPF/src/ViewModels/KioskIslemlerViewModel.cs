/*
 * Builds the kiosk's main menu and routes each menu choice to a child window. A fixed list of
 * operation buttons is filtered through a title-to-permission map, tagged with group and order
 * values, and exposed both as a flat collection and as a grouped, sorted view. Every button runs
 * through IslemSec, which first confirms or changes the season in popups and then calls an opener.
 * Each opener shows a window with its view model, awaits LoadAsync, and copies the kiosk season
 * into that view model by reflection. Seasons come from the database at construction; the user's
 * last saved season is preselected and written back on every change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// KIOSK İşlemler ViewModel
    /// </summary>
    public class KioskIslemlerViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Backing field for the flat button list; IslemGruplari is a view over this same instance.
        /// </summary>
        private ObservableCollection<IslemButonu> _islemButonlari;
        /// <summary>
        /// Backing field for the season list; LoadSezonlar refills this instance in place rather
        /// than replacing it.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<SezonDisplayItem> _sezonlar;
        /// <summary>
        /// The kiosk-wide season, read at click time by IslemSec and by every opener, so a change
        /// affects only operations started afterwards.
        /// </summary>
        private SezonDisplayItem _seciliSezon;
        /// <summary>
        /// Grouped and sorted view created once in LoadIslemButonlari over the collection present
        /// at that moment.
        /// </summary>
        private System.ComponentModel.ICollectionView _islemGruplari;

        #endregion

        #region Properties

        /// <summary>
        /// Assigning a new collection raises change notification, but IslemGruplari keeps pointing
        /// at the instance it was built from; only LoadIslemButonlari rebuilds both together.
        /// </summary>
        public ObservableCollection<IslemButonu> IslemButonlari
        {
            get => _islemButonlari;
            set { _islemButonlari = value; OnPropertyChanged(); }
        }

        // Bölüm başlıkları için gruplanmış görünüm
        public System.ComponentModel.ICollectionView IslemGruplari
        {
            get => _islemGruplari;
            private set { _islemGruplari = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Filled by LoadSezonlar with active, visible seasons, and handed directly to
        /// SezonSecimWindow when the user chooses to change season.
        /// </summary>
        public ObservableCollection<SezonDisplayItem> Sezonlar
        {
            get => _sezonlar;
            set { _sezonlar = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Setting this only stores the item and notifies; clearing the other IsSelected flags and
        /// saving the choice to the database are done by SezonSec and IslemSec, not here.
        /// </summary>
        public SezonDisplayItem SeciliSezon
        {
            get => _seciliSezon;
            set { _seciliSezon = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Read-only text built from the current session each time it is read; it is not
        /// re-notified from this class. A missing firm number shows as 0, a missing period as "01",
        /// and a missing user as an empty name.
        /// </summary>
        public string SessionInfo => $"Firma: {IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo.GetValueOrDefault()} | Dönem: {IXVONOR.Services.Auth.CurrentUserSession.SeciliDonemNo ?? "01"} | Kullanıcı: {IXVONOR.Services.Auth.CurrentUserSession.User?.KullaniciAdi ?? ""}";

        /// <summary>
        /// Bound to season items in the view; SezonSec ignores any parameter that is not a
        /// SezonDisplayItem.
        /// </summary>
        public ICommand SezonSecCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Both loaders run synchronously here, so constructing this view model already queries the
        /// database for seasons and the user's last season. Button commands only capture methods,
        /// so loading seasons after the buttons is harmless: SeciliSezon is read at click time.
        /// </summary>
        public KioskIslemlerViewModel()
        {
            IslemButonlari = new ObservableCollection<IslemButonu>();
            Sezonlar = new System.Collections.ObjectModel.ObservableCollection<SezonDisplayItem>();
            SezonSecCommand = new RelayCommand<object>(param => SezonSec(param));
            LoadIslemButonlari();
            LoadSezonlar();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only resets the status text; the buttons and seasons have already been loaded by the
        /// constructor.
        /// </summary>
        public override Task LoadAsync()
        {
            StatusMessage = "Hazır";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates all operation buttons, hides the ones the user lacks permission for, and assigns
        /// each remaining button a group, a group order and a position before building the grouped
        /// view.
        /// </summary>
        private void LoadIslemButonlari()
        {
            // Each button's command passes its own title to IslemSec. That string must equal
            // Baslik exactly, because IslemSec finds the button to highlight by title, and
            // yetkiMap and KioskIslemGruplari also look it up by title.
            var tumButonlar = new ObservableCollection<IslemButonu>
            {
                new IslemButonu
                {
                    Baslik = "Sipariş Oluştur",
                    Icon = "CartPlus",
                    Renk = new SolidColorBrush(Color.FromRgb(25, 118, 210)),
                    Command = new RelayCommand(() => IslemSec("Sipariş Oluştur", SiparisOlustur))
                },
                new IslemButonu
                {
                    Baslik = "Sipariş Listesi",
                    Icon = "ClipboardListOutline",
                    Renk = new SolidColorBrush(Color.FromRgb(13, 71, 161)),
                    Command = new RelayCommand(() => IslemSec("Sipariş Listesi", SiparisListesi))
                },
                new IslemButonu
                {
                    Baslik = "İş Emri Oluştur",
                    Icon = "FilePlus",
                    Renk = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                    Command = new RelayCommand(() => IslemSec("İş Emri Oluştur", IsEmriOlustur))
                },
                new IslemButonu
                {
                    Baslik = "Serbest İş Emri",
                    Icon = "FilePlusOutline",
                    Renk = new SolidColorBrush(Color.FromRgb(142, 36, 170)),
                    Command = new RelayCommand(() => IslemSec("Serbest İş Emri", SerbestIsEmriOlustur))
                },
                new IslemButonu
                {
                    Baslik = "İş Emri Değiştir",
                    Icon = "FileEdit",
                    Renk = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                    Command = new RelayCommand(() => IslemSec("İş Emri Değiştir", IsEmriDegistir))
                },
                new IslemButonu
                {
                    Baslik = "Etiket Düzeltme",
                    Icon = "Tag",
                    Renk = new SolidColorBrush(Color.FromRgb(156, 39, 176)),
                    Command = new RelayCommand(() => IslemSec("Etiket Düzeltme", EtiketDuzeltme))
                },
                new IslemButonu
                {
                    Baslik = "Hammadde Girişi",
                    Icon = "ArrowDownBold",
                    Renk = new SolidColorBrush(Color.FromRgb(211, 47, 47)),
                    Command = new RelayCommand(() => IslemSec("Hammadde Girişi", HammaddeGiris))
                },
                new IslemButonu
                {
                    Baslik = "Hammadde Döküm",
                    Icon = "ArrowUpBold",
                    Renk = new SolidColorBrush(Color.FromRgb(211, 47, 47)),
                    Command = new RelayCommand(() => IslemSec("Hammadde Döküm", HammaddeDokum))
                },
                new IslemButonu
                {
                    Baslik = "Hammadde Envanter",
                    Icon = "ClipboardListOutline",
                    Renk = new SolidColorBrush(Color.FromRgb(124, 77, 255)),
                    Command = new RelayCommand(() => IslemSec("Hammadde Envanter", HammaddeEnvanter))
                },
                new IslemButonu
                {
                    Baslik = "İş Emri Üretim",
                    Icon = "Factory",
                    Renk = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                    Command = new RelayCommand(() => IslemSec("İş Emri Üretim", IsEmriUretim))
                },
                new IslemButonu
                {
                    Baslik = "Serbest Üretim",
                    Icon = "Factory",
                    Renk = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                    Command = new RelayCommand(() => IslemSec("Serbest Üretim", SerbestUretim))
                },
                new IslemButonu
                {
                    Baslik = "2. Kalite Üretim",
                    Icon = "Factory",
                    Renk = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                    Command = new RelayCommand(() => IslemSec("2. Kalite Üretim", IkinciKaliteUretim))
                },
                new IslemButonu
                {
                    Baslik = "Market Üretim",
                    Icon = "Factory",
                    Renk = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                    Command = new RelayCommand(() => IslemSec("Market Üretim", MarketUretim))
                },
                new IslemButonu
                {
                    Baslik = "Etiketleri Siparişe Aktar",
                    Icon = "TransferRight",
                    Renk = new SolidColorBrush(Color.FromRgb(21, 101, 192)),
                    Command = new RelayCommand(() => IslemSec("Etiketleri Siparişe Aktar", EtiketleriSipariseAktar))
                },
                new IslemButonu
                {
                    Baslik = "Sevkiyata Hazır Onayı",
                    Icon = "CheckCircle",
                    Renk = new SolidColorBrush(Color.FromRgb(0, 150, 136)),
                    Command = new RelayCommand(() => IslemSec("Sevkiyata Hazır Onayı", SevkiyataHazirOnayi))
                },
                new IslemButonu
                {
                    Baslik = "Araç Yükleme",
                    Icon = "Truck",
                    Renk = new SolidColorBrush(Color.FromRgb(96, 125, 139)),
                    Command = new RelayCommand(() => IslemSec("Araç Yükleme", AracYukleme))
                },
                new IslemButonu
                {
                    Baslik = "Yükleme Raporu",
                    Icon = "FileChart",
                    Renk = new SolidColorBrush(Color.FromRgb(96, 125, 139)),
                    Command = new RelayCommand(() => IslemSec("Yükleme Raporu", YuklemeRaporu))
                },
                new IslemButonu
                {
                    Baslik = "Fire Çıkışı",
                    Icon = "Delete",
                    Renk = new SolidColorBrush(Color.FromRgb(244, 67, 54)),
                    Command = new RelayCommand(() => IslemSec("Fire Çıkışı", FireCikis))
                },
                                new IslemButonu
                {
                    Baslik = "Bekleyen Siparişler",
                    Icon = "Clock",
                    Renk = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                    Command = new RelayCommand(() => IslemSec("Bekleyen Siparişler", BekleyenSiparisler))
                },
                new IslemButonu
                {
                    Baslik = "Hal Üretim",
                    Icon = "Factory",
                    Renk = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                    Command = new RelayCommand(() => IslemSec("Hal Üretim", HalUretim))
                },
                new IslemButonu
                {
                    Baslik = "Palet Bozma",
                    Icon = "PackageVariant",
                    Renk = new SolidColorBrush(Color.FromRgb(121, 85, 72)),
                    Command = new RelayCommand(() => IslemSec("Palet Bozma", PaletBozma))
                },
                new IslemButonu
                {
                    Baslik = "Bitmiş Ürün Giriş",
                    Icon = "PackageVariantClosedPlus",
                    Renk = new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                    Command = new RelayCommand(() => IslemSec("Bitmiş Ürün Giriş", BitmisUrunGiris))
                },
                new IslemButonu
                {
                    Baslik = "Bitmiş Ürün Çıkış",
                    Icon = "PackageVariantClosedRemove",
                    Renk = new SolidColorBrush(Color.FromRgb(63, 81, 181)),
                    Command = new RelayCommand(() => IslemSec("Bitmiş Ürün Çıkış", BitmisUrunCikis))
                },
                new IslemButonu
                {
                    Baslik = "İade Girişi",
                    Icon = "KeyboardReturn",
                    Renk = new SolidColorBrush(Color.FromRgb(217, 119, 6)),
                    Command = new RelayCommand(() => IslemSec("İade Girişi", IadeGirisi))
                },
                new IslemButonu
                {
                    Baslik = "FD Hammadde Giriş",
                    Icon = "Snowflake",
                    Renk = new SolidColorBrush(Color.FromRgb(2, 132, 199)),
                    Command = new RelayCommand(() => IslemSec("FD Hammadde Giriş", FdHammaddeGiris))
                },
                new IslemButonu
                {
                    Baslik = "FD Üretim Sonrası Transfer",
                    Icon = "SnowflakeVariant",
                    Renk = new SolidColorBrush(Color.FromRgb(2, 132, 199)),
                    Command = new RelayCommand(() => IslemSec("FD Üretim Sonrası Transfer", FdUretimSonrasiTransfer))
                },
                new IslemButonu
                {
                    Baslik = "FD Paketleme Sonrası Transfer",
                    Icon = "SnowflakeCheck",
                    Renk = new SolidColorBrush(Color.FromRgb(2, 132, 199)),
                    Command = new RelayCommand(() => IslemSec("FD Paketleme Sonrası Transfer", FdPaketlemeSonrasiTransfer))
                },

                new IslemButonu
                {
                    Baslik = "Cari Sevk Market",
                    Icon = "Truck",
                    Renk = new SolidColorBrush(Color.FromRgb(63, 81, 181)),
                    Command = new RelayCommand(() => IslemSec("Cari Sevk Market", CariSevkMarket))
                },
                new IslemButonu
                {
                    Baslik = "Cari Sevk Hal",
                    Icon = "Truck",
                    Renk = new SolidColorBrush(Color.FromRgb(63, 81, 181)),
                    Command = new RelayCommand(() => IslemSec("Cari Sevk Hal", CariSevkHal))
                },
                new IslemButonu
                {
                    Baslik = "Cari Sevk 2. Kalite",
                    Icon = "Truck",
                    Renk = new SolidColorBrush(Color.FromRgb(63, 81, 181)),
                    Command = new RelayCommand(() => IslemSec("Cari Sevk 2. Kalite", CariSevk2Kalite))
                },
new IslemButonu
                {
                    Baslik = "Günlük Üretim Raporları",
                    Icon = "FileChart",
                    Renk = new SolidColorBrush(Color.FromRgb(124, 77, 255)),
                    Command = new RelayCommand(() => IslemSec("Günlük Üretim Raporları", GunlukUretimRaporlari))
                },
                new IslemButonu
                {
                    Baslik = "Üretim İzleme",
                    Icon = "ChartLine",
                    Renk = new SolidColorBrush(Color.FromRgb(124, 77, 255)),
                    Command = new RelayCommand(() => IslemSec("Üretim İzleme", UretimIzleme))
                },
                new IslemButonu
                {
                    Baslik = "FD Raporları",
                    Icon = "Snowflake",
                    Renk = new SolidColorBrush(Color.FromRgb(2, 132, 199)),
                    Command = new RelayCommand(() => IslemSec("FD Raporları", FdRaporlari))
                },
                new IslemButonu
                {
                    Baslik = "Log Raporu",
                    Icon = "ClipboardTextClockOutline",
                    Renk = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                    Command = new RelayCommand(() => IslemSec("Log Raporu", LogRaporu))
                },
new IslemButonu
                {
                    Baslik = "Raporlar",
                    Icon = "FileMultiple",
                    Renk = new SolidColorBrush(Color.FromRgb(124, 77, 255)),
                    Command = new RelayCommand(() => IslemSec("Raporlar", Raporlar))
                },
                new IslemButonu
                {
                    Baslik = "Stok Raporu",
                    Icon = "PackageVariantClosed",
                    Renk = new SolidColorBrush(Color.FromRgb(8, 145, 178)),
                    Command = new RelayCommand(() => IslemSec("Stok Raporu", StokRaporu))
                }
            };

            // Yetkisi olmayan işlem butonları gizlenir.
            // Buton başlığı → yetki anahtarı
            var yetkiMap = new Dictionary<string, string>
            {
                ["Sipariş Oluştur"]            = "SiparisOlustur",
                ["Sipariş Listesi"]            = "SiparisOlustur",
                ["İş Emri Oluştur"]            = "IsEmriOlustur",
                ["Serbest İş Emri"]            = "SerbestIsEmri",
                ["İş Emri Değiştir"]           = "IsEmriDegistir",
                ["Etiket Düzeltme"]            = "EtiketDuzeltme",
                ["Hammadde Girişi"]            = "HammaddeGiris",
                ["Hammadde Döküm"]             = "HammaddeDokum",
                ["Hammadde Envanter"]          = "HammaddeEnvanter",
                ["İş Emri Üretim"]             = "Uretim",
                ["Serbest Üretim"]             = "SerbestUretim",
                ["2. Kalite Üretim"]           = "IkinciKaliteUretim",
                ["Market Üretim"]              = "MarketUretim",
                ["Etiketleri Siparişe Aktar"]  = "Uretim",
                ["Sevkiyata Hazır Onayı"]      = "SevkiyatHazirOnayi",
                ["Araç Yükleme"]               = "AracYerlestirme",
                ["Yükleme Raporu"]             = "YuklemeRaporu",
                ["Fire Çıkışı"]                = "Fire",
                ["Bekleyen Siparişler"]        = "BekleyenSiparisler",
                ["Hal Üretim"]                 = "HalUretim",
                ["Palet Bozma"]                = "PaletBozma",
                ["Bitmiş Ürün Giriş"]          = "BitmisUrunGiris",
                ["Bitmiş Ürün Çıkış"]          = "BitmisUrunCikis",
                ["İade Girişi"]                = "IadeGirisi",
                ["FD Hammadde Giriş"]          = "FdHammaddeGiris",
                ["FD Üretim Sonrası Transfer"] = "FdUretimSonrasiTransfer",
                ["FD Paketleme Sonrası Transfer"] = "FdPaketlemeSonrasiTransfer",
                ["Cari Sevk Market"]           = "CariSevkMarket",
                ["Cari Sevk Hal"]              = "CariSevkHal",
                ["Cari Sevk 2. Kalite"]        = "CariSevkIkinciKalite",
                ["Günlük Üretim Raporları"]    = "GunlukUretimRaporlari",
                ["Üretim İzleme"]              = "UretimIzleme",
                ["FD Raporları"]               = "FdRaporlari",
                ["Log Raporu"]                 = "LogRaporu",
                ["Raporlar"]                   = "Raporlar",
                ["Stok Raporu"]                = "Raporlar"
            };

            // Bölüm başlıkları (grup) ve sıra değerleri atanır; koleksiyon Grup alanına göre gruplanır.
            var gosterilenler = new List<IslemButonu>();
            // A button is kept when its title has no entry in yetkiMap or when
            // PermissionService.HasPermission grants its key. Several titles share one key:
            // "Sipariş Listesi" uses SiparisOlustur, "Etiketleri Siparişe Aktar" uses Uretim, and
            // "Stok Raporu" uses Raporlar. The dictionary compares titles exactly, including case
            // and Turkish characters.
            foreach (var b in tumButonlar)
                if (!yetkiMap.TryGetValue(b.Baslik, out var yetki) || PermissionService.HasPermission(yetki))
                    gosterilenler.Add(b);

            // Sira is the button's index among the shown buttons, so inside a group the
            // declaration order is kept. For example, if the first two kept buttons are "Sipariş
            // Oluştur" and "Sipariş Listesi", they get Sira 0 and 1, whatever groups they fall
            // into.
            for (int i = 0; i < gosterilenler.Count; i++)
            {
                var b = gosterilenler[i];
                // Group name and group order come from KioskIslemGruplari by title and group name;
                // GrupSira is what orders the sections, not the group name text.
                b.Grup = KioskIslemGruplari.Grup(b.Baslik);
                b.GrupSira = KioskIslemGruplari.Sira(b.Grup);
                b.Sira = i;
            }

            // Replaces the empty collection created in the constructor with the filtered buttons;
            // the view below must be built from this new instance.
            IslemButonlari = new ObservableCollection<IslemButonu>(gosterilenler);

            // Grup adına göre gruplanır; grup sırası ve buton sırasına göre sıralanır.
            var view = new System.Windows.Data.CollectionViewSource { Source = IslemButonlari }.View;
            // Groups by the Grup property; a group header is created for each distinct Grup value.
            // Because the groups appear in the order of the sorted items, sorting on GrupSira
            // first orders the sections.
            view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(IslemButonu.Grup)));
            // DeferRefresh batches both sort additions into a single refresh when the using block
            // ends, instead of re-sorting after each one.
            using (view.DeferRefresh())
            {
                // First key orders the sections by GrupSira; the second key keeps declaration
                // order inside each section. Buttons with equal GrupSira but different Grup still
                // form separate sections.
                view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(IslemButonu.GrupSira), System.ComponentModel.ListSortDirection.Ascending));
                view.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(IslemButonu.Sira), System.ComponentModel.ListSortDirection.Ascending));
            }
            // The view is published only after grouping and sorting are set, so a binding never
            // sees a half-configured view.
            IslemGruplari = view;
        }

        /// <summary>
        /// Single entry point for every button. It highlights the chosen button, asks about the
        /// season, and either cancels or runs the opener. It handles three outcomes: cancel, change
        /// the season and then continue, or continue with the current season. Any result other than
        /// Iptal or Degistir falls through to running the operation.
        /// </summary>
        private void IslemSec(string islemAdi, Action action)
        {
            // Clears every highlight first, so at most one button is marked selected at a time.
            foreach (var buton in IslemButonlari)
                buton.IsSelected = false;

            // Matches on the exact title passed by the command; when no button matches, nothing is
            // highlighted but the operation still proceeds.
            var secilenButon = IslemButonlari.FirstOrDefault(b => b.Baslik == islemAdi);
            if (secilenButon != null)
                secilenButon.IsSelected = true;

            // İşlem başlamadan önce sezonu küçük popup ile sor:
            // Tamam -> mevcut sezonla devam
            // Değiştir -> yeni sezon seçip devam
            // Vazgeç -> KIOSK işlemlerine dön
            var sonuc = SezonOnayWindow.Goster(SeciliSezon?.DisplayText);

            // Cancel undoes the highlight and returns before the opener runs, so no window is
            // created.
            if (sonuc == SezonOnayWindow.Sonuc.Iptal)
            {
                if (secilenButon != null)
                    secilenButon.IsSelected = false;

                StatusMessage = "İşlem iptal edildi (KIOSK işlemlerine dönüldü).";
                return;
            }

            // Change opens the season picker as a modal dialog over the current list and selection
            // before the operation starts.
            if (sonuc == SezonOnayWindow.Sonuc.Degistir)
            {
                var window = new SezonSecimWindow(Sezonlar, SeciliSezon);
                // Uses the currently active application window as owner, if there is one. WPF does
                // not allow a window to own itself, so the reference check skips that case.
                var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(x => x.IsActive);
                if (owner != null && !ReferenceEquals(owner, window))
                    window.Owner = owner;

                // ShowDialog returns a nullable bool; only an explicit true with a chosen season
                // counts, and a false or null result goes to the cancel branch.
                if (window.ShowDialog() == true && window.SecilenSezon != null)
                {
                    // Keeps the IsSelected flags consistent with SeciliSezon: only the chosen item
                    // stays marked.
                    foreach (var item in Sezonlar)
                        item.IsSelected = false;

                    window.SecilenSezon.IsSelected = true;
                    SeciliSezon = window.SecilenSezon;
                    // The new season is saved as the user's last season before the operation
                    // starts, so the next launch preselects it even if the operation window fails.
                    SonSezonuKaydet(SeciliSezon.LogicalRef);
                    StatusMessage = "Sezon değiştirildi: " + SeciliSezon.DisplayText;
                }
                else
                {
                    // Closing the picker without a choice cancels the whole operation, not just
                    // the season change.
                    if (secilenButon != null)
                        secilenButon.IsSelected = false;

                    StatusMessage = "İşlem iptal edildi.";
                    return;
                }
            }

            StatusMessage = "İşlem seçildi: " + islemAdi;
            // The opener runs synchronously up to its first await, so the child window is already
            // shown when IslemSec returns.
            action();
        }

        // KIOSK'tan açılan alt ekranın ViewModel'inde 'SeciliSezon' ve 'Sezonlar' varsa,
        // KIOSK sezonu DisplayText eşleşmesiyle reflection üzerinden seçilir.
        private void KioskSezonunuUygula(object viewModel)
        {
            // Pushes the kiosk season into a child view model that has public Sezonlar and
            // SeciliSezon properties, found by name through reflection. SeciliSezon must be
            // writable and Sezonlar must be enumerable. Items are matched on a DisplayText
            // property with case-insensitive ordinal comparison. For example, kiosk "S1" against a
            // current child selection "s1" counts as equal and leaves the child unchanged. When
            // nothing matches, the child keeps its own selection. Any reflection or setter
            // exception is swallowed.
            try
            {
                var text = SeciliSezon?.DisplayText;
                // No kiosk season or no view model means there is nothing to apply, so the child
                // keeps its defaults.
                if (string.IsNullOrWhiteSpace(text) || viewModel == null)
                    return;

                var type = viewModel.GetType();
                var sezonlarProp = type.GetProperty("Sezonlar");
                var seciliProp = type.GetProperty("SeciliSezon");

                if (sezonlarProp == null || seciliProp == null || !seciliProp.CanWrite)
                    return;
                if (!(sezonlarProp.GetValue(viewModel) is System.Collections.IEnumerable list))
                    return;

                var mevcut = seciliProp.GetValue(viewModel);
                var mevcutText = mevcut?.GetType().GetProperty("DisplayText")?.GetValue(mevcut) as string;
                // Returning early when the child already shows the same season avoids
                // re-triggering its SeciliSezon setter.
                if (string.Equals(mevcutText, text, StringComparison.OrdinalIgnoreCase))
                    return;

                // The first item with matching text wins, so duplicate display texts in the child
                // list resolve to the earliest one.
                foreach (var item in list)
                {
                    var itemText = item?.GetType().GetProperty("DisplayText")?.GetValue(item) as string;
                    if (string.Equals(itemText, text, StringComparison.OrdinalIgnoreCase))
                    {
                        seciliProp.SetValue(viewModel, item);
                        break;
                    }
                }
            }
            catch
            {
                // Sessizce gec; alt ekran kendi varsayilanina duser.
            }
        }

        /// <summary>
        /// Passes the season reference through KioskSezonId before LoadAsync, so loading already
        /// knows the season; the reflection step afterwards then aligns the child's selectable
        /// season by text. The window is shown before the await, so the user sees it while data
        /// loads. Only UnauthorizedAccessException is turned into a warning here.
        /// </summary>
        private async void SiparisOlustur()
        {
            try
            {
                var window = new SiparisOlusturWindow();
                var viewModel = new SiparisOlusturViewModel();
                viewModel.KioskSezonId = SeciliSezon?.LogicalRef;
                window.DataContext = viewModel;
                window.Show();

                // LoadAsync, KIOSK sezonu atandıktan sonra çağrılır.
                await viewModel.LoadAsync();

                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Sipariş oluşturma yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Sipariş oluşturma yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Unlike most openers, this catches every exception and shows its message in both the
        /// status line and a warning window.
        /// </summary>
        private async void SiparisListesi()
        {
            try
            {
                var window = new SiparisListesiWindow();
                var viewModel = new SiparisListesiViewModel();
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (Exception ex)
            {
                StatusMessage = "Sipariş Listesi açılamadı: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Sipariş Listesi açılamadı: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Same flow as SiparisListesi: show, load, apply season, and report any exception's
        /// message.
        /// </summary>
        private async void EtiketleriSipariseAktar()
        {
            try
            {
                var window = new EtiketleriSipariseAktarWindow();
                var viewModel = new EtiketleriSipariseAktarViewModel();
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (Exception ex)
            {
                StatusMessage = "Etiketleri Siparişe Aktar açılamadı: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Etiketleri Siparişe Aktar açılamadı: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Catches only UnauthorizedAccessException and reports it as a missing work-order
        /// permission.
        /// </summary>
        private async void IsEmriOlustur()
        {
            try
            {
                var window = new IsEmriOlusturWindow();
                var viewModel = new IsEmriOlusturViewModel();
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: İş emri oluşturma yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "İş emri oluşturma yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Uses the same permission wording as IsEmriOlustur when an UnauthorizedAccessException
        /// occurs.
        /// </summary>
        private async void SerbestIsEmriOlustur()
        {
            try
            {
                var window = new SerbestIsEmriOlusturWindow();
                var viewModel = new SerbestIsEmriOlusturViewModel();
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: İş emri oluşturma yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "İş emri oluşturma yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Opens the work-order list window, applies the season after loading, and reports
        /// permission errors.
        /// </summary>
        private async void IsEmriDegistir()
        {
            try
            {
                var window = new IsEmriListWindow();
                var viewModel = new IsEmriListViewModel();
                window.DataContext = viewModel;
                window.Show();
                
                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: İş emri yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "İş emri yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
        /// <summary>
        /// The season text goes to the view model constructor, or an empty string when no season is
        /// selected; the reflection step after loading can then also set a matching SeciliSezon.
        /// </summary>
        private async void IsEmriUretim()
        {
            try
            {
                var window = new IsEmriUretimWindow();
                var viewModel = new IsEmriUretimViewModel(SeciliSezon?.DisplayText ?? "");
                window.DataContext = viewModel;
                window.Show();
                
                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: İş emri üretim yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "İş emri üretim yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Same pattern as IsEmriUretim: season text in the constructor, then LoadAsync, then
        /// reflection.
        /// </summary>
        private async void SerbestUretim()
        {
            try
            {
                var window = new SerbestUretimWindow();
                var viewModel = new SerbestUretimViewModel(SeciliSezon?.DisplayText ?? "");
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Serbest üretim yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Serbest üretim yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Season text in the constructor, empty when no season is selected; only permission errors
        /// are caught.
        /// </summary>
        private async void IkinciKaliteUretim()
        {
            try
            {
                var window = new IkinciKaliteUretimWindow();
                var viewModel = new IkinciKaliteUretimViewModel(SeciliSezon?.DisplayText ?? "");
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: İkinci kalite üretim yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "İkinci kalite üretim yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Same constructor-plus-reflection season handling as the other production screens.
        /// </summary>
        private async void MarketUretim()
        {
            try
            {
                var window = new MarketUretimWindow();
                var viewModel = new MarketUretimViewModel(SeciliSezon?.DisplayText ?? "");
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Market üretim yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Market üretim yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Season text in the constructor, then reflection after LoadAsync; permission errors
        /// become a warning.
        /// </summary>
        private async void HalUretim()
        {
            try
            {
                var window = new HalUretimWindow();
                var viewModel = new HalUretimViewModel(SeciliSezon?.DisplayText ?? "");
                
                window.DataContext = viewModel;
                window.Show();
                
                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Hal üretim yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Hal üretim yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Receives the season text at construction; an UnauthorizedAccessException from
        /// construction or loading becomes a warning.
        /// </summary>
        private async void HammaddeGiris()
        {
            try
            {
                var window = new HammaddeGirisWindow();
                var viewModel = new HammaddeGirisViewModel(SeciliSezon?.DisplayText ?? "");
                window.DataContext = viewModel;
                window.Show();
                
                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Hammadde girişi yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Hammadde girişi yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// The view model gets no season at construction; the season can only arrive through the
        /// reflection step.
        /// </summary>
        private async void BekleyenSiparisler()
        {
            try
            {
                var window = new BekleyenSiparislerWindow();
                var viewModel = new BekleyenSiparislerViewModel();
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Bekleyen siparişler yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Bekleyen siparişler yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Only shows the window: no view model is assigned here, so no LoadAsync call and no
        /// season is applied.
        /// </summary>
        private void HammaddeEnvanter()
        {
            try
            {
                var window = new HammaddeEnvanterWindow();
                window.Show();
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Hammadde envanter yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Hammadde envanter yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Load, then apply the season; only permission errors are caught.
        /// </summary>
        private async void PaletBozma()
        {
            try
            {
                var window = new PaletBozmaWindow();
                var viewModel = new PaletBozmaViewModel();

                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Palet bozma yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Palet bozma yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

/// <summary>
/// Has no try block, so exceptions are not turned into a status message or warning by this method.
/// </summary>
private async void CariSevkMarket()
        {
            var window = new CariSevkMarketWindow();
            var viewModel = new CariSevkMarketViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Same flow as CariSevkMarket, with no exception handling of its own.
        /// </summary>
        private async void CariSevkHal()
        {
            var window = new CariSevkHalWindow();
            var viewModel = new CariSevkHalViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Same flow as CariSevkMarket, with no exception handling of its own.
        /// </summary>
        private async void CariSevk2Kalite()
        {
            var window = new CariSevk2KaliteWindow();
            var viewModel = new CariSevk2KaliteViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

/// <summary>
/// Show, await load, apply season; exceptions are not caught here.
/// </summary>
private async void BitmisUrunCikis()
        {
            var window = new BitmisUrunCikisWindow();
            var viewModel = new BitmisUrunCikisViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Show, await load, apply season; exceptions are not caught here.
        /// </summary>
        private async void BitmisUrunGiris()
        {
            var window = new BitmisUrunGirisWindow();
            var viewModel = new BitmisUrunGirisViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Show, await load, apply season; exceptions are not caught here.
        /// </summary>
        private async void IadeGirisi()
        {
            var window = new IadeGirisWindow();
            var viewModel = new IadeGirisViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Season is applied only by reflection after loading; no exception handling in this
        /// method.
        /// </summary>
        private async void FdHammaddeGiris()
        {
            var window = new FdHammaddeGirisWindow();
            var viewModel = new FdHammaddeGirisViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Same flow as FdHammaddeGiris.
        /// </summary>
        private async void FdUretimSonrasiTransfer()
        {
            var window = new FdUretimSonrasiTransferWindow();
            var viewModel = new FdUretimSonrasiTransferViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Same flow as FdHammaddeGiris.
        /// </summary>
        private async void FdPaketlemeSonrasiTransfer()
        {
            var window = new FdPaketlemeSonrasiTransferWindow();
            var viewModel = new FdPaketlemeSonrasiTransferViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Opens the FD reports window with the standard load-then-apply-season sequence.
        /// </summary>
        private async void FdRaporlari()
        {
            var window = new FdRaporlariWindow();
            var viewModel = new FdRaporlariViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

/// <summary>
/// Standard load-then-apply-season sequence, with no exception handling of its own.
/// </summary>
private async void LogRaporu()
        {
            var window = new LogRaporuWindow();
            var viewModel = new LogRaporuViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Standard load-then-apply-season sequence, with no exception handling of its own.
        /// </summary>
        private async void EtiketDuzeltme()
        {
            var window = new EtiketDuzeltmeWindow();
            var viewModel = new EtiketDuzeltmeViewModel();
            window.DataContext = viewModel;
            window.Show();
            await viewModel.LoadAsync();
            KioskSezonunuUygula(viewModel);
        }

        /// <summary>
        /// Load, then apply the season; only permission errors are caught.
        /// </summary>
        private async void YuklemeRaporu()
        {
            try
            {
                var window = new YuklemeRaporuWindow();
                var viewModel = new YuklemeRaporuViewModel();

                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Yükleme raporu yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Yükleme raporu yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Load, then apply the season; only permission errors are caught.
        /// </summary>
        private async void AracYukleme()
        {
            try
            {
                var window = new AracYuklemeWindow();
                var viewModel = new AracYuklemeViewModel();

                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Araç yükleme yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Araç yükleme yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Load, then apply the season; only permission errors are caught.
        /// </summary>
        private async void SevkiyataHazirOnayi()
        {
            try
            {
                var window = new SevkiyatHazirOnayiWindow();
                var viewModel = new SevkiyatHazirOnayiViewModel();
                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Sevkiyata hazır onayı yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Sevkiyata hazır onayı yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Load, then apply the season; only permission errors are caught.
        /// </summary>
        private async void GunlukUretimRaporlari()
        {
            try
            {
                var window = new GunlukUretimRaporlariWindow();
                var viewModel = new GunlukUretimRaporlariViewModel();

                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Günlük üretim raporları yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Günlük üretim raporları yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Synchronous: starts the view model with Baslat after the window is shown, with no
        /// LoadAsync and no season step.
        /// </summary>
        private void UretimIzleme()
        {
            try
            {
                var window = new UretimIzlemeWindow();
                var vm = new UretimIzlemeViewModel();
                window.DataContext = vm;
                window.Show();
                vm.Baslat();
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Üretim izleme yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Üretim izleme yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Only shows the reports window; there is no view model or season handling here.
        /// </summary>
        private void Raporlar()
        {
            try
            {
                var window = new RaporlarWindow();
                window.Show();
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Raporlar yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Raporlar yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Catches every exception and shows its message under a title specific to this report.
        /// </summary>
        private void StokRaporu()
        {
            try
            {
                var window = new StokRaporuWindow();
                window.Show();
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
                BilgiMesajWindow.Goster("Stok Raporu Açılamadı", ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Season text in the constructor, empty when no season is selected, then reflection after
        /// loading.
        /// </summary>
        private async void FireCikis()
        {
            try
            {
                var window = new FireCikisWindow();
                var viewModel = new FireCikisViewModel(SeciliSezon?.DisplayText ?? "");
                window.DataContext = viewModel;
                window.Show();
                
                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Fire çıkışı yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Fire çıkışı yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }


        /// <summary>
        /// Checks HammaddeDokum permission itself and throws, so a call without permission goes
        /// through the same warning path as one rejected deeper down. The menu filter uses the same
        /// key, so this matters when the method is reached other than through a visible button.
        /// </summary>
        private async void HammaddeDokum()
        {
            try
            {
                if (!PermissionService.HasPermission("HammaddeDokum"))
                    throw new System.UnauthorizedAccessException("Hammadde Döküm yetkiniz yok.");

                var window = new HammaddeDokumWindow();
                var viewModel = new HammaddeDokumViewModel();

                window.DataContext = viewModel;
                window.Show();

                await viewModel.LoadAsync();
                KioskSezonunuUygula(viewModel);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "Hata: Hammadde Döküm yetkiniz yok.";
                BilgiMesajWindow.Goster("Yetki Hatası", "Hammadde Döküm yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
/// <summary>
/// Writes the given text to the status line only.
/// </summary>
private void MesajGoster(string mesaj)
        {
            StatusMessage = mesaj;
        }

        /// <summary>
        /// Reads seasons with AKTIF = 1 and GORUNSUN = 1, ordered by KODU, into a local list first.
        /// A database failure therefore happens before Sezonlar is touched and leaves it as it was.
        /// On any exception nothing is selected, SeciliSezon stays null, and openers that take
        /// season text receive an empty string.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                var connectionString = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                var items = new List<SezonDisplayItem>();

                using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    conn.Open();
                    var query = @"SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR
                                 WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU";

                    using (var cmd = new System.Data.SqlClient.SqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // LOGICALREF must convert to int; a NULL KODU becomes an empty
                            // DisplayText, because DBNull.ToString returns an empty string.
                            items.Add(new SezonDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                DisplayText = reader["KODU"]?.ToString()
                            });
                        }
                    }
                }

                // Refills the existing collection instead of replacing it, so bindings and the
                // SezonSecimWindow argument keep referring to the same instance.
                Sezonlar.Clear();
                foreach (var item in items)
                    Sezonlar.Add(item);

                if (Sezonlar.Count > 0)
                {
                    var sonRef = SonSezonRefOku();
                    // Prefers the user's saved season and falls back to the first season by KODU.
                    // With a saved reference of 7, the item with LogicalRef 7 is chosen if it is
                    // still active and visible, otherwise Sezonlar[0]. With no saved value, -1 is
                    // compared, which in practice falls back to the first item.
                    var ilk = Sezonlar.FirstOrDefault(s => s.LogicalRef == (sonRef ?? -1)) ?? Sezonlar[0];
                    SeciliSezon = ilk;
                    ilk.IsSelected = true;
                }
            }
            catch
            {
                // Sessizce geç
            }
        }

        /// <summary>
        /// Handles picking a season directly from the bound list. It clears the other flags, marks
        /// and stores the item, and saves it as the user's last season.
        /// </summary>
        private void SezonSec(object param)
        {
            if (param is SezonDisplayItem selectedItem)
            {
                foreach (var item in Sezonlar)
                    item.IsSelected = false;

                selectedItem.IsSelected = true;
                SeciliSezon = selectedItem;
                SonSezonuKaydet(selectedItem.LogicalRef);
                StatusMessage = "Sezon seçildi: " + selectedItem.DisplayText;
            }
        }

        /// <summary>
        /// Returns the user's saved season reference, or null when there is no logged-in user
        /// (reference 0), no matching user row, a NULL column, or any database error. ExecuteScalar
        /// gives null for no row and DBNull for a NULL value; both become null here.
        /// </summary>
        private int? SonSezonRefOku()
        {
            try
            {
                var kullaniciRef = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                if (kullaniciRef == 0) return null;

                using (var conn = new System.Data.SqlClient.SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT SONSEZONID FROM IXVONOR_KULLANICILAR WHERE LOGICALREF = @Ref", conn))
                    {
                        cmd.Parameters.AddWithValue("@Ref", kullaniciRef);
                        var sonuc = cmd.ExecuteScalar();
                        return (sonuc != null && sonuc != DBNull.Value) ? Convert.ToInt32(sonuc) : null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Stores the chosen season on the current user's row through a parameterized update. It
        /// does nothing without a logged-in user, updates zero rows if the user row is absent, and
        /// ignores any exception, so a failed save never stops season selection or the operation.
        /// </summary>
        private void SonSezonuKaydet(int sezonRef)
        {
            try
            {
                var kullaniciRef = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                if (kullaniciRef == 0) return;

                using (var conn = new System.Data.SqlClient.SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "UPDATE IXVONOR_KULLANICILAR SET SONSEZONID = @Sezon WHERE LOGICALREF = @Ref", conn))
                    {
                        cmd.Parameters.AddWithValue("@Sezon", sezonRef);
                        cmd.Parameters.AddWithValue("@Ref", kullaniciRef);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        #endregion

    }
}
