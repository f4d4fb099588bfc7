/*
 * Builds the grouped left-hand menu and swaps the content shown in the main window's center area.
 * The constructor and LoadAsync both go through LoadNavigationItems, which clears NavigationGroups
 * and refills it. Each item is either left out, added hidden, or added visible, depending on
 * PermissionService checks and the current session user. Each menu item carries a RelayCommand
 * whose lambda calls one of the Navigate methods on this instance. Most of those methods put a new
 * view and view model into CurrentView; the others open a separate window. Every failure is passed
 * to ErrorLogger and reported through StatusMessage as "HATA: " plus the exception message.
 */
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// MainWindow ViewModel - Ana navigasyon yönetimi
    /// </summary>
    public class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing field for CurrentView. The constructor does not set it, so it stays null until
        /// the first navigation method that embeds a view runs. The window-opening methods never
        /// write it, so the center area keeps whatever it showed before they ran.
        /// </summary>
        private object? _currentView;
        /// <summary>
        /// Backing field for AiChat. The constructor fills it through the property setter, so it
        /// holds an AiChatViewModel from construction onward unless a caller assigns something else
        /// later.
        /// </summary>
        private AiChatViewModel _aiChat;

        /// <summary>
        /// Navigation items (sol menü) - Gruplanmış
        /// </summary>
        public ObservableCollection<NavigationGroup> NavigationGroups { get; set; }

        /// <summary>
        /// AI Chat ViewModel
        /// </summary>
        public AiChatViewModel AiChat
        {
            get => _aiChat;
            // The setter raises the change notification on every assignment, including when the
            // same instance is assigned again. There is no equality check.
            set { _aiChat = value; OnPropertyChanged(nameof(AiChat)); }
        }

        /// <summary>
        /// AI Sohbet yetki kontrolü
        /// </summary>
        public bool IsAiChatVisible => Services.PermissionService.HasPermission("YapayZeka");

        /// <summary>
        /// Current view (merkez alan)
        /// </summary>
        public object? CurrentView
        {
            get => _currentView;
            // Every navigation method that embeds a view assigns a freshly built view here before
            // its data loads. Because the notification fires at once, the center area switches
            // immediately and then fills in when LoadAsync completes.
            set { _currentView = value; OnPropertyChanged(nameof(CurrentView)); }
        }

        /// <summary>
        /// The menu is built from the permissions visible at construction time. A change to the
        /// session or its permissions shows in the menu only after LoadAsync runs again.
        /// </summary>
        public MainWindowViewModel()
        {
            // The collection must exist before LoadNavigationItems runs. That method starts by
            // calling Clear on it, which would throw a NullReferenceException on a null field.
            NavigationGroups = new ObservableCollection<NavigationGroup>();
            // Assigned through the property rather than the field, so the change notification for
            // AiChat is raised during construction as well.
            AiChat = new AiChatViewModel();
            LoadNavigationItems();
        }

        /// <summary>
        /// All the work here is synchronous. The returned task is already complete, so a caller
        /// that awaits it continues immediately with the rebuilt menu in place.
        /// </summary>
        public override Task LoadAsync()
        {
            // Navigasyon listesini yeniden oluştur
            LoadNavigationItems();
            // Task.CompletedTask is a shared, already-completed task, so no new Task object is
            // created on each call.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Groups are added in a fixed order: İşlemler, then Tanımlar, then Raporlar and Yönetim
        /// only when their conditions pass. An entry can be hidden in two ways. It can be added
        /// with IsVisible false, as with the permission-checked report items and Sipariş Partileri,
        /// or it can be left out entirely, as with Hareket Listesi, the AI Hub entry and whole
        /// groups. Each Command lambda captures this instance, so commands act on this view model
        /// even after a rebuild.
        /// </summary>
        private void LoadNavigationItems()
        {
            // Clearing first keeps a rebuild from stacking groups. Without it, each LoadAsync call
            // would append another İşlemler and Tanımlar group. ObservableCollection raises
            // CollectionChanged for the Clear and for every Add, so a bound menu shows the rebuild
            // step by step.
            NavigationGroups.Clear();

            // === İŞLEMLER GRUBU ===
            var islemlerGroup = new NavigationGroup
            {
                Title = "İşlemler",
                Icon = "PlayCircle"
            };

            // KIOSK İşlemleri
            var kioskGroup = new NavigationItem
            {
                Title = "KIOSK İşlemleri",
                Icon = "Tablet",
                Permission = null,
                Command = new RelayCommand(() => NavigateToKioskIslemleri())
            };
            // IsVisible is set explicitly on every item, so the menu does not depend on whatever
            // default NavigationItem gives the flag.
            kioskGroup.IsVisible = true;
            // The order of Add calls is the order in Items. KIOSK İşlemleri is therefore the first
            // entry under İşlemler.
            islemlerGroup.Items.Add(kioskGroup);

            // This NavigationGroup is added as an entry inside the İşlemler group, so
            // İşlemler.Items holds both a nested group and plain items.
            var siparislerGroup = new NavigationGroup
            {
                Title = "Siparişler",
                Icon = "ClipboardList"
            };

            // The order master list opens in the center area. Permission is null and visibility is
            // forced true, so every user sees this entry.
            var navSiparisListesi = new NavigationItem
            {
                Title = "Sipariş Listesi",
                Icon = "ClipboardList",
                Permission = null,
                Command = new RelayCommand(() => NavigateToSiparisler())
            };
            navSiparisListesi.IsVisible = true;
            siparislerGroup.Items.Add(navSiparisListesi);

            // The command calls NavigateToIsEmirleri, which is public and can also be called from
            // outside this class.
            var navIsEmirleri = new NavigationItem
            {
                Title = "İş Emirleri",
                Icon = "Factory",
                Permission = null,
                Command = new RelayCommand(() => NavigateToIsEmirleri())
            };
            navIsEmirleri.IsVisible = true;
            siparislerGroup.Items.Add(navIsEmirleri);

            // The Permission value and the string passed to HasPermission below are the same
            // literal. Changing only one of them would make the recorded Permission disagree with
            // the computed visibility.
            var navSiparisPartileri = new NavigationItem
            {
                Title = "Sipariş Partileri",
                Icon = "Barcode",
                Permission = "SiparisPartileri",
                Command = new RelayCommand(() => NavigateToSiparisPartileri())
            };
            // The item is added even when the check fails; it then sits in Items with IsVisible
            // false. For example, a user without SiparisPartileri still has three entries in the
            // Siparişler submenu, with the third hidden.
            navSiparisPartileri.IsVisible = PermissionService.HasPermission("SiparisPartileri");
            siparislerGroup.Items.Add(navSiparisPartileri);

            // The submenu's visibility is forced true rather than derived from its children.
            // Sipariş Listesi and İş Emirleri are always visible, so the submenu never appears
            // empty.
            siparislerGroup.IsVisible = true;
            islemlerGroup.Items.Add(siparislerGroup);

            // Dashboard
            var dashboardItem = new NavigationItem
            {
                Title = "Dashboard",
                Icon = "Home",
                Permission = null,
                Command = new RelayCommand(() => NavigateToDashboard())
            };
            dashboardItem.IsVisible = true;
            // Added after the Siparişler submenu, so Dashboard is the third entry under İşlemler.
            islemlerGroup.Items.Add(dashboardItem);

            // Hareket Listesi - TÜM OPERASYONLAR
            if (PermissionService.HasPermission("HammaddeGiris") ||
                PermissionService.HasPermission("HammaddeDokum") ||
                PermissionService.HasPermission("Uretim") ||
                PermissionService.HasPermission("HalUretim") ||
                PermissionService.HasPermission("Fire") ||
                PermissionService.HasPermission("PaletBozma") ||
                PermissionService.HasPermission("AracYerlestirme") ||
                PermissionService.HasPermission("CariSevkIkinciKalite") ||
                PermissionService.HasPermission("CariSevkMarket") ||
                PermissionService.HasPermission("CariSevkHal"))
            {
                // This entry exists only when at least one of the ten operation permissions above
                // is held. The checks stop at the first true result. A user holding only Fire gets
                // the entry; a user holding none gets an İşlemler group of three entries.
                // Permission is null here because the combined condition already acts as the gate.
                var navHareketListesi = new NavigationItem
                {
                    Title = "Hareket Listesi",
                    Icon = "FormatListBulleted",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToHareketListesi())
                };
                navHareketListesi.IsVisible = true;
                islemlerGroup.Items.Add(navHareketListesi);
            }

            // İşlemler is always visible and always added, whatever the permissions. At minimum it
            // holds KIOSK İşlemleri, the Siparişler submenu and Dashboard.
            islemlerGroup.IsVisible = true;
            NavigationGroups.Add(islemlerGroup);

            // === TANIMLAR GRUBU ===
            var tanimlarGroup = new NavigationGroup
            {
                Title = "Tanımlar",
                Icon = "Settings"
            };

            // Partiler
            {
                // Each Tanımlar entry is built inside its own brace block, which limits the local
                // variable to that block. All fifteen entries in this group have a null Permission
                // and are forced visible.
                var navPartiler = new NavigationItem
                {
                    Title = "Partiler",
                    Icon = "Barcode",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToPartiler())
                };
                navPartiler.IsVisible = true;
                tanimlarGroup.Items.Add(navPartiler);
            }

            // Adresler
            {
                // Opens the address list in the center area, like every other entry in this group.
                var navAdresler = new NavigationItem
                {
                    Title = "Adresler",
                    Icon = "MapMarker",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToAdresler())
                };
                navAdresler.IsVisible = true;
                tanimlarGroup.Items.Add(navAdresler);
            }

            // Bölgeler
            {
                // Opens the region list through NavigateToBolgeler.
                var navBolgeler = new NavigationItem
                {
                    Title = "Bölgeler",
                    Icon = "Map",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToBolgeler())
                };
                navBolgeler.IsVisible = true;
                tanimlarGroup.Items.Add(navBolgeler);
            }

            // Makineler
            {
                // Opens the machine list through NavigateToMakineler.
                var navMakineler = new NavigationItem
                {
                    Title = "Makineler",
                    Icon = "Cog",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToMakineler())
                };
                navMakineler.IsVisible = true;
                tanimlarGroup.Items.Add(navMakineler);
            }

            // Vardiyalar
            {
                // Opens the shift list through NavigateToVardiyalar.
                var navVardiyalar = new NavigationItem
                {
                    Title = "Vardiyalar",
                    Icon = "Clock",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToVardiyalar())
                };
                navVardiyalar.IsVisible = true;
                tanimlarGroup.Items.Add(navVardiyalar);
            }

            // Lojistik Firmaları
            {
                // Opens the logistics company list through NavigateToLojistikFirmalar.
                var navLojistikFirmalar = new NavigationItem
                {
                    Title = "Lojistik Firmaları",
                    Icon = "Truck",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToLojistikFirmalar())
                };
                navLojistikFirmalar.IsVisible = true;
                tanimlarGroup.Items.Add(navLojistikFirmalar);
            }

            // Plakalar
            {
                // Opens the plate list through NavigateToPlakalar.
                var navPlakalar = new NavigationItem
                {
                    Title = "Plakalar",
                    Icon = "Car",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToPlakalar())
                };
                navPlakalar.IsVisible = true;
                tanimlarGroup.Items.Add(navPlakalar);
            }

            // Paletler
            {
                // Paletler and Trans Paletler use the same icon but call different navigation
                // methods, which build different list views.
                var navPaletler = new NavigationItem
                {
                    Title = "Paletler",
                    Icon = "PackageVariant",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToPaletler())
                };
                navPaletler.IsVisible = true;
                tanimlarGroup.Items.Add(navPaletler);
            }

            // Trans Paletler
            {
                // Calls NavigateToTransPaletler, which embeds TransPaletListView, not the
                // PaletListView used just above.
                var navTransPaletler = new NavigationItem
                {
                    Title = "Trans Paletler",
                    Icon = "PackageVariant",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToTransPaletler())
                };
                navTransPaletler.IsVisible = true;
                tanimlarGroup.Items.Add(navTransPaletler);
            }

            // Seleler
            {
                // Opens the Seleler list through NavigateToSeleler.
                var navSeleler = new NavigationItem
                {
                    Title = "Seleler",
                    Icon = "Basket",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToSeleler())
                };
                navSeleler.IsVisible = true;
                tanimlarGroup.Items.Add(navSeleler);
            }

            // Kalite Kodları
            {
                // Opens the quality code list through NavigateToKaliteKodlari.
                var navKaliteKodlari = new NavigationItem
                {
                    Title = "Kalite Kodları",
                    Icon = "Star",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToKaliteKodlari())
                };
                navKaliteKodlari.IsVisible = true;
                tanimlarGroup.Items.Add(navKaliteKodlari);
            }

            // Çeşitler
            {
                // Opens the Çeşitler list through NavigateToCesitler.
                var navCesitler = new NavigationItem
                {
                    Title = "Çeşitler",
                    Icon = "Shape",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToCesitler())
                };
                navCesitler.IsVisible = true;
                tanimlarGroup.Items.Add(navCesitler);
            }

            // Renkler
            {
                // Opens the color list through NavigateToRenkler.
                var navRenkler = new NavigationItem
                {
                    Title = "Renkler",
                    Icon = "Palette",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToRenkler())
                };
                navRenkler.IsVisible = true;
                tanimlarGroup.Items.Add(navRenkler);
            }

            // GGN Lot No'ları
            {
                // Opens the GGN lot number list through NavigateToGgnLotNolar.
                var navGgnLotNolar = new NavigationItem
                {
                    Title = "GGN Lot No'ları",
                    Icon = "Tag",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToGgnLotNolar())
                };
                navGgnLotNolar.IsVisible = true;
                tanimlarGroup.Items.Add(navGgnLotNolar);
            }

            // Üreticiler
            {
                // The last Tanımlar entry; it opens the producer list through
                // NavigateToUreticiler.
                var navUreticiler = new NavigationItem
                {
                    Title = "Üreticiler",
                    Icon = "Account",
                    Permission = null,
                    Command = new RelayCommand(() => NavigateToUreticiler())
                };
                navUreticiler.IsVisible = true;
                tanimlarGroup.Items.Add(navUreticiler);
            }

            // Tanımlar has no permission checks at any level, so every user gets this group with
            // all fifteen entries visible.
            tanimlarGroup.IsVisible = true;
            NavigationGroups.Add(tanimlarGroup);

            // === RAPORLAR GRUBU ===
            var raporlarGroup = new NavigationGroup
            {
                Title = "Raporlar",
                Icon = "ChartBar"
            };

            // Bekleyen Siparişler Raporu
            var navBekleyenSiparislerRapor = new NavigationItem
            {
                Title = "Bekleyen Siparişler",
                Icon = "ClockOutline",
                Permission = "BekleyenSiparisler",
                Command = new RelayCommand(() => NavigateToBekleyenSiparislerRapor())
            };
            // Every entry in Raporlar is checked against a permission of its own, and each
            // navigation method behind them opens a separate window instead of changing
            // CurrentView.
            navBekleyenSiparislerRapor.IsVisible = PermissionService.HasPermission("BekleyenSiparisler");
            raporlarGroup.Items.Add(navBekleyenSiparislerRapor);

            // Visibility below depends on the GunlukUretimRaporlari permission. The command opens
            // GunlukUretimRaporlariWindow.
            var navGunlukUretimRaporlari = new NavigationItem
            {
                Title = "Günlük Üretim Raporları",
                Icon = "FileChart",
                Permission = "GunlukUretimRaporlari",
                Command = new RelayCommand(() => NavigateToGunlukUretimRaporlari())
            };
            navGunlukUretimRaporlari.IsVisible = PermissionService.HasPermission("GunlukUretimRaporlari");
            raporlarGroup.Items.Add(navGunlukUretimRaporlari);

            // Üretim İzleme (Canlı)
            var navUretimIzleme = new NavigationItem
            {
                Title = "Üretim İzleme",
                Icon = "ChartLine",
                Permission = "UretimIzleme",
                Command = new RelayCommand(() => NavigateToUretimIzleme())
            };
            // This entry starts its view model with Baslat instead of LoadAsync; see
            // NavigateToUretimIzleme.
            navUretimIzleme.IsVisible = PermissionService.HasPermission("UretimIzleme");
            raporlarGroup.Items.Add(navUretimIzleme);

            // Raporlar (Hareket)
            var navRaporlar = new NavigationItem
            {
                Title = "Raporlar (Hareket)",
                Icon = "ChartBoxOutline",
                Permission = "Raporlar",
                Command = new RelayCommand(() => NavigateToRaporlarEkrani())
            };
            // The permission key is the group's own name, Raporlar. The command opens
            // RaporlarWindow without assigning a view model here.
            navRaporlar.IsVisible = PermissionService.HasPermission("Raporlar");
            raporlarGroup.Items.Add(navRaporlar);

            // Yükleme Raporu
            var navYuklemeRaporu = new NavigationItem
            {
                Title = "Yükleme Raporu",
                Icon = "TruckCheckOutline",
                Permission = "YuklemeRaporu",
                Command = new RelayCommand(() => NavigateToYuklemeRaporu())
            };
            // Gated on YuklemeRaporu. A user without it keeps the entry in Items but hidden.
            navYuklemeRaporu.IsVisible = PermissionService.HasPermission("YuklemeRaporu");
            raporlarGroup.Items.Add(navYuklemeRaporu);

            // Hammadde Envanter
            var navHammaddeEnvanter = new NavigationItem
            {
                Title = "Hammadde Envanter",
                Icon = "ClipboardListOutline",
                Permission = "HammaddeEnvanter",
                Command = new RelayCommand(() => NavigateToHammaddeEnvanter())
            };
            // Gated on HammaddeEnvanter. Its window is shown without a DataContext assigned by
            // this class.
            navHammaddeEnvanter.IsVisible = PermissionService.HasPermission("HammaddeEnvanter");
            raporlarGroup.Items.Add(navHammaddeEnvanter);

            // FD Raporları
            var navFdRaporlari = new NavigationItem
            {
                Title = "FD Raporları",
                Icon = "Snowflake",
                Permission = "FdRaporlari",
                Command = new RelayCommand(() => NavigateToFdRaporlari())
            };
            // Gated on FdRaporlari. The command opens FdRaporlariWindow with a new
            // FdRaporlariViewModel.
            navFdRaporlari.IsVisible = PermissionService.HasPermission("FdRaporlari");
            raporlarGroup.Items.Add(navFdRaporlari);

            // Log Raporları
            var navLogRaporu = new NavigationItem
            {
                Title = "Log Raporu",
                Icon = "ClipboardTextClockOutline",
                Permission = "LogRaporu",
                Command = new RelayCommand(() => NavigateToLogRaporu())
            };
            // The last report entry, gated on LogRaporu.
            navLogRaporu.IsVisible = PermissionService.HasPermission("LogRaporu");
            raporlarGroup.Items.Add(navLogRaporu);

            // The group counts as visible when any of its eight items is visible. For example, a
            // user holding only LogRaporu gets the group with one visible entry and seven hidden
            // ones. A user holding none of the eight gets no Raporlar group at all.
            raporlarGroup.IsVisible = navBekleyenSiparislerRapor.IsVisible ||
                navGunlukUretimRaporlari.IsVisible ||
                navUretimIzleme.IsVisible ||
                navRaporlar.IsVisible ||
                navYuklemeRaporu.IsVisible ||
                navHammaddeEnvanter.IsVisible ||
                navFdRaporlari.IsVisible ||
                navLogRaporu.IsVisible;

            if (raporlarGroup.IsVisible)
            {
                // Only a visible Raporlar group is added. A hidden one never enters
                // NavigationGroups, whereas hidden items inside a group stay in Items.
                NavigationGroups.Add(raporlarGroup);
            }

            // === YÖNETİM GRUBU ===
            if (PermissionService.HasPermission("KullaniciYonetimi"))
            {
                // The whole Yönetim group depends on KullaniciYonetimi. Inside it, each item
                // records the same permission in Permission but has IsVisible forced true, because
                // the outer check has already passed.
                var yonetimGroup = new NavigationGroup
                {
                    Title = "Yönetim",
                    Icon = "ShieldAccount"
                };

                // Entegrasyon
                var navEntegrasyon = new NavigationItem
                {
                    Title = "Entegrasyon",
                    Icon = "Link",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToEntegrasyon())
                };
                // Entegrasyon is the first Yönetim entry and opens the integration list in the
                // center area.
                navEntegrasyon.IsVisible = true;
                yonetimGroup.Items.Add(navEntegrasyon);

                // Kullanıcılar
                var navKullanicilar = new NavigationItem
                {
                    Title = "Kullanıcılar",
                    Icon = "Account",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToKullanicilar())
                };
                // Opens the user list through NavigateToKullanicilar.
                navKullanicilar.IsVisible = true;
                yonetimGroup.Items.Add(navKullanicilar);

                // Yetkiler
                var navYetkiler = new NavigationItem
                {
                    Title = "Yetkiler",
                    Icon = "ShieldAccount",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToYetkiler())
                };
                // Opens the permission list through NavigateToYetkiler.
                navYetkiler.IsVisible = true;
                yonetimGroup.Items.Add(navYetkiler);

                // Sezonlar
                var navSezonlar = new NavigationItem
                {
                    Title = "Sezonlar",
                    Icon = "CalendarMultiple",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToSezonlar())
                };
                // Opens the season list through NavigateToSezonlar.
                navSezonlar.IsVisible = true;
                yonetimGroup.Items.Add(navSezonlar);

                // Sezon Parametreleri
                var navSezonParametreleri = new NavigationItem
                {
                    Title = "Sezon Parametreleri",
                    Icon = "Tune",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToSezonParametreleri())
                };
                // Opens the season parameter list through NavigateToSezonParametreleri.
                navSezonParametreleri.IsVisible = true;
                yonetimGroup.Items.Add(navSezonParametreleri);

                // Evrak Tipi Kriter
                var navEvrakTipiKriter = new NavigationItem
                {
                    Title = "Evrak Tipi Kriter",
                    Icon = "FilterCog",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToEvrakTipiKriter())
                };
                // Opens the Evrak Tipi Kriter list through NavigateToEvrakTipiKriter.
                navEvrakTipiKriter.IsVisible = true;
                yonetimGroup.Items.Add(navEvrakTipiKriter);

                // Sipariş Ek Kriter
                var navSiparisEkKriter = new NavigationItem
                {
                    Title = "Sipariş Ek Kriter",
                    Icon = "FilterVariant",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToSiparisEkKriter())
                };
                // Opens the Sipariş Ek Kriter list through NavigateToSiparisEkKriter.
                navSiparisEkKriter.IsVisible = true;
                yonetimGroup.Items.Add(navSiparisEkKriter);

                // İş Emri Ek Kriter
                var navIsEmirleriEkKriter = new NavigationItem
                {
                    Title = "İş Emri Ek Kriter",
                    Icon = "FilterVariantPlus",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToIsEmirleriEkKriter())
                };
                // Opens the İş Emri Ek Kriter list through NavigateToIsEmirleriEkKriter.
                navIsEmirleriEkKriter.IsVisible = true;
                yonetimGroup.Items.Add(navIsEmirleriEkKriter);

                // Veri Alma
                var navVeriAlma = new NavigationItem
                {
                    Title = "Veri Alma",
                    Icon = "DatabaseImport",
                    Permission = "KullaniciYonetimi",
                    Command = new RelayCommand(() => NavigateToVeriAlma())
                };
                // Opens the data import view through NavigateToVeriAlma.
                navVeriAlma.IsVisible = true;
                yonetimGroup.Items.Add(navVeriAlma);

                // AI Hub Yönetimi (yalnızca belirli kullanıcı)
                if (string.Equals(IXVONOR.Services.Auth.CurrentUserSession.User?.KullaniciAdi?.Trim(), "aihubadmin", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Needs both KullaniciYonetimi and a user name that, after Trim, equals
                    // "aihubadmin" ignoring case. For example, " AIHubAdmin " matches. A null
                    // session user or a null name makes the null-conditional chain yield null, so
                    // string.Equals returns false and the entry is not added.
                    var navAiHubYonetim = new NavigationItem
                    {
                        Title = "AI Hub Yönetimi",
                        Icon = "Robot",
                        Permission = "KullaniciYonetimi",
                        Command = new RelayCommand(() => NavigateToAiHubYonetim())
                    };
                    navAiHubYonetim.IsVisible = true;
                    yonetimGroup.Items.Add(navAiHubYonetim);
                }

                yonetimGroup.IsVisible = true;
                // When it is added, Yönetim is always the last group in NavigationGroups.
                NavigationGroups.Add(yonetimGroup);
            }
        }

        /// <summary>
        /// The pattern shared by the embedding methods: build a new view and view model, connect
        /// them through DataContext, show the view, then await LoadAsync. The method is async void,
        /// so the RelayCommand lambda gets no task to observe. The try/catch therefore wraps the
        /// whole body, including anything LoadAsync throws after its first await. Each call builds
        /// new instances, and the previous view and view model are simply replaced.
        /// </summary>
        public async void NavigateToDashboard()
        {
            try
            {
                var view = new DashboardView();
                var vm = new DashboardViewModel();
                view.DataContext = vm;
                // Assigning CurrentView before the await shows the view at once. If LoadAsync then
                // throws, the new view stays on screen and the status shows the error instead of
                // the success text.
                CurrentView = view;
                await vm.LoadAsync();
                // The success message is set only after loading finishes, so it never claims
                // success for a load that failed.
                StatusMessage = "Dashboard açıldı";
            }
            catch (System.Exception ex)
            {
                // The second argument is the tag recorded with the logged exception. The status
                // bar then shows "HATA: " followed by the exception's Message.
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToDashboard");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Reached from the first İşlemler entry. It follows the same embed-then-load order as
        /// NavigateToDashboard.
        /// </summary>
        private async void NavigateToKioskIslemleri()
        {
            try
            {
                var view = new KioskIslemlerView();
                var vm = new KioskIslemlerViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "KIOSK İşlemleri açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToKioskIslemleri");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }


        /// <summary>
        /// Opens a new BekleyenSiparislerWindow on every call. Repeated clicks produce separate
        /// windows, each with its own view model, and CurrentView is left unchanged.
        /// </summary>
        private async void NavigateToBekleyenSiparislerRapor()
        {
            try
            {
                // Yeni pencerede aç
                var bekleyenSiparislerWindow = new BekleyenSiparislerWindow();
                var vm = new BekleyenSiparislerViewModel();
                bekleyenSiparislerWindow.DataContext = vm;
                // Show comes before the await, so the window appears while its data is still
                // loading. A load failure leaves that window open, with the error reported in this
                // view model's StatusMessage.
                bekleyenSiparislerWindow.Show();
                await vm.LoadAsync();
                StatusMessage = "Bekleyen Siparişler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.BekleyenSiparisler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Same window pattern as the pending-orders report, using GunlukUretimRaporlariWindow and
        /// its view model.
        /// </summary>
        private async void NavigateToGunlukUretimRaporlari()
        {
            try
            {
                // Günlük Üretim Raporları penceresini aç
                var window = new GunlukUretimRaporlariWindow();
                var vm = new GunlukUretimRaporlariViewModel();
                window.DataContext = vm;
                window.Show();
                await vm.LoadAsync();
                StatusMessage = "Günlük Üretim Raporları açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.GunlukUretimRaporlari");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Not async. Baslat is called synchronously right after the window is shown, and only
        /// exceptions thrown synchronously by that call reach the catch below.
        /// </summary>
        private void NavigateToUretimIzleme()
        {
            try
            {
                var window = new UretimIzlemeWindow();
                var vm = new UretimIzlemeViewModel();
                window.DataContext = vm;
                window.Show();
                // The window is already visible when this runs, so if Baslat throws, the window
                // stays open and the error is reported here.
                vm.Baslat();
                StatusMessage = "Üretim İzleme açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.UretimIzleme");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Only creates and shows RaporlarWindow. This method sets no DataContext, so the window
        /// runs with whatever DataContext it sets up itself.
        /// </summary>
        private void NavigateToRaporlarEkrani()
        {
            try
            {
                var window = new RaporlarWindow();
                window.Show();
                StatusMessage = "Raporlar açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.RaporlarEkrani");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Window pattern again: Show, then await the load, then report success.
        /// </summary>
        private async void NavigateToYuklemeRaporu()
        {
            try
            {
                var window = new YuklemeRaporuWindow();
                var vm = new YuklemeRaporuViewModel();
                window.DataContext = vm;
                window.Show();
                await vm.LoadAsync();
                StatusMessage = "Yükleme Raporu açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.YuklemeRaporu");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Like NavigateToRaporlarEkrani, this shows the window without assigning any view model.
        /// </summary>
        private void NavigateToHammaddeEnvanter()
        {
            try
            {
                var window = new HammaddeEnvanterWindow();
                window.Show();
                StatusMessage = "Hammadde Envanter açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.HammaddeEnvanter");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Opens FdRaporlariWindow and loads its view model after the window is visible.
        /// </summary>
        private async void NavigateToFdRaporlari()
        {
            try
            {
                var window = new FdRaporlariWindow();
                var vm = new FdRaporlariViewModel();
                window.DataContext = vm;
                window.Show();
                await vm.LoadAsync();
                StatusMessage = "FD Raporları açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.FdRaporlari");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Opens LogRaporuWindow. Each call creates a separate window instance.
        /// </summary>
        private async void NavigateToLogRaporu()
        {
            try
            {
                var window = new LogRaporuWindow();
                var vm = new LogRaporuViewModel();
                window.DataContext = vm;
                window.Show();
                await vm.LoadAsync();
                StatusMessage = "Log Raporu açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.LogRaporu");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Public, so callers outside this class can embed the order-creation screen in the center
        /// area.
        /// </summary>
        public async void NavigateToSiparisOlustur()
        {
            try
            {
                var view = new SiparisOlusturView();
                // Passes null where NavigateToSiparisOlusturWithSiparis passes the caller's order
                // reference, so the same view model type serves both.
                var vm = new ViewModels.SiparisOlusturViewModel(null);
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Sipariş Oluştur açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToSiparisOlustur");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Unlike NavigateToSiparisOlustur, this opens the view model in a separate
        /// SiparisOlusturWindow and leaves CurrentView as it is. Each call opens another window.
        /// </summary>
        public async void NavigateToSiparisOlusturWithSiparis(int siparisLogicalRef)
        {
            try
            {
                // Sipariş Oluştur penceresini tam ekran olarak aç
                var window = new SiparisOlusturWindow();
                // The int argument is passed unchanged to the view model constructor; no check is
                // made on its value here.
                var vm = new ViewModels.SiparisOlusturViewModel(siparisLogicalRef);
                window.DataContext = vm;
                window.Show();
                await vm.LoadAsync();
                StatusMessage = "Sipariş tam ekran açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToSiparisOlusturWithSiparis");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Only sets a status message. It neither changes CurrentView nor opens a window.
        /// </summary>
        private void NavigateToHareketGiris()
        {
            StatusMessage = "Hareket Giriş özelliği yakında eklenecek";
        }

        /// <summary>
        /// Reachable from the menu only when the combined operation-permission check passed while
        /// the menu was built.
        /// </summary>
        private async void NavigateToHareketListesi()
        {
            try
            {
                var view = new HareketListView();
                var vm = new HareketListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Hareket Listesi açıldı";
            }
            catch (System.Exception ex)
            {
                // Logged under the bare method name, without the class prefix that some of the
                // methods above use.
                ErrorLogger.Log(ex, "NavigateToHareketListesi");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Behind the Sipariş Listesi entry in the Siparişler submenu; it embeds the order master
        /// list.
        /// </summary>
        private async void NavigateToSiparisler()
        {
            try
            {
                var view = new SiparisMasterListView();
                var vm = new SiparisMasterListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Siparişler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSiparisler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Behind the Sipariş Partileri entry, which is visible only with the SiparisPartileri
        /// permission.
        /// </summary>
        private async void NavigateToSiparisPartileri()
        {
            try
            {
                var view = new SiparisPartileriView();
                var vm = new SiparisPartileriViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Sipariş Partileri açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToSiparisPartileri");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Public, and also bound to the İş Emirleri entry. It embeds the work order list.
        /// </summary>
        public async void NavigateToIsEmirleri()
        {
            try
            {
                var view = new IsEmriListView();
                var vm = new IsEmriListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "İş Emirleri açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToIsEmirleri");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Behind the Kullanıcılar entry in Yönetim, so it is reachable from the menu only with
        /// KullaniciYonetimi.
        /// </summary>
        private async void NavigateToKullanicilar()
        {
            try
            {
                var view = new KullaniciListView();
                var vm = new KullaniciListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Kullanıcılar açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToKullanicilar");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Behind the Yetkiler entry in Yönetim. It embeds the permission list in the center area.
        /// </summary>
        private async void NavigateToYetkiler()
        {
            try
            {
                var view = new YetkiListView();
                var vm = new YetkiListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Yetkiler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToYetkiler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Behind the first Tanımlar entry. It embeds the Partiler list.
        /// </summary>
        private async void NavigateToPartiler()
        {
            try
            {
                var view = new PartiListView();
                var vm = new PartiListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Partiler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToPartiler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the address list; the menu entry is open to every user.
        /// </summary>
        private async void NavigateToAdresler()
        {
            try
            {
                var view = new AdresListView();
                var vm = new AdresListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Adresler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToAdresler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the region list, using the same view-then-load order as the other embedding
        /// methods.
        /// </summary>
        private async void NavigateToBolgeler()
        {
            try
            {
                var view = new BolgeListView();
                var vm = new BolgeListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Bölgeler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToBolgeler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the machine list in place of the current center view.
        /// </summary>
        private async void NavigateToMakineler()
        {
            try
            {
                var view = new MakineListView();
                var vm = new MakineListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Makineler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToMakineler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the shift list, with a new VardiyaListViewModel on each call.
        /// </summary>
        private async void NavigateToVardiyalar()
        {
            try
            {
                var view = new VardiyaListView();
                var vm = new VardiyaListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Vardiyalar açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToVardiyalar");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the logistics company list.
        /// </summary>
        private async void NavigateToLojistikFirmalar()
        {
            try
            {
                var view = new LojistikFirmaListView();
                var vm = new LojistikFirmaListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Lojistik Firmaları açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToLojistikFirmalar");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the plate list.
        /// </summary>
        private async void NavigateToPlakalar()
        {
            try
            {
                var view = new PlakaListView();
                var vm = new PlakaListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Plakalar açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToPlakalar");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds PaletListView, which is distinct from the TransPaletListView built by the next
        /// method.
        /// </summary>
        private async void NavigateToPaletler()
        {
            try
            {
                var view = new PaletListView();
                var vm = new PaletListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Paletler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToPaletler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the Trans Paletler list.
        /// </summary>
        private async void NavigateToTransPaletler()
        {
            try
            {
                var view = new TransPaletListView();
                var vm = new TransPaletListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Trans Paletler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToTransPaletler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the Seleler list.
        /// </summary>
        private async void NavigateToSeleler()
        {
            try
            {
                var view = new SeleListView();
                var vm = new SeleListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Seleler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSeleler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the quality code list.
        /// </summary>
        private async void NavigateToKaliteKodlari()
        {
            try
            {
                var view = new KaliteKoduListView();
                var vm = new KaliteKoduListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Kalite Kodları açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToKaliteKodlari");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the Çeşitler list.
        /// </summary>
        private async void NavigateToCesitler()
        {
            try
            {
                var view = new CesitListView();
                var vm = new CesitListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Çeşitler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToCesitler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the color list.
        /// </summary>
        private async void NavigateToRenkler()
        {
            try
            {
                var view = new RenkListView();
                var vm = new RenkListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Renkler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToRenkler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Reached from the Yönetim group, not Tanımlar. It embeds the season list.
        /// </summary>
        private async void NavigateToSezonlar()
        {
            try
            {
                var view = new SezonListView();
                var vm = new SezonListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Sezonlar açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSezonlar");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the GGN lot number list from the Tanımlar group.
        /// </summary>
        private async void NavigateToGgnLotNolar()
        {
            try
            {
                var view = new GgnLotNoListView();
                var vm = new GgnLotNoListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "GGN Lot No'ları açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToGgnLotNolar");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the producer list; this is the last Tanımlar destination.
        /// </summary>
        private async void NavigateToUreticiler()
        {
            try
            {
                var view = new UreticiListView();
                var vm = new UreticiListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Üreticiler açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToUreticiler");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Reached from the first Yönetim entry. It embeds the integration list.
        /// </summary>
        private async void NavigateToEntegrasyon()
        {
            try
            {
                var view = new EntegrasyonListView();
                var vm = new EntegrasyonListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Entegrasyon açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToEntegrasyon");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the season parameter list from the Yönetim group.
        /// </summary>
        private async void NavigateToSezonParametreleri()
        {
            try
            {
                var view = new SezonParametreListView();
                var vm = new SezonParametreListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Sezon Parametreleri açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSezonParametreleri");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds VeriAlmaView. As elsewhere, the success message appears only after its LoadAsync
        /// completes.
        /// </summary>
        private async void NavigateToVeriAlma()
        {
            try
            {
                var view = new VeriAlmaView();
                var vm = new VeriAlmaViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Veri Alma açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToVeriAlma");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Reachable from the menu only by a user holding KullaniciYonetimi whose trimmed user name
        /// matched the check made during the menu build.
        /// </summary>
        private async void NavigateToAiHubYonetim()
        {
            try
            {
                var view = new AiHubYonetimView();
                var vm = new AiHubYonetimViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "AI Hub Yönetimi açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToAiHubYonetim");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the Evrak Tipi Kriter list from the Yönetim group.
        /// </summary>
        private async void NavigateToEvrakTipiKriter()
        {
            try
            {
                var view = new EvrakTipiKriterListView();
                var vm = new EvrakTipiKriterListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Evrak Tipi Kriter açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToEvrakTipiKriter");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the Sipariş Ek Kriter list from the Yönetim group.
        /// </summary>
        private async void NavigateToSiparisEkKriter()
        {
            try
            {
                var view = new SiparisEkKriterListView();
                var vm = new SiparisEkKriterListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "Sipariş Ek Kriter açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSiparisEkKriter");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }

        /// <summary>
        /// Embeds the İş Emri Ek Kriter list. Like every embedding method here, a failed load
        /// leaves the new view in CurrentView and shows the error text in StatusMessage.
        /// </summary>
        private async void NavigateToIsEmirleriEkKriter()
        {
            try
            {
                var view = new IsEmirleriEkKriterListView();
                var vm = new IsEmirleriEkKriterListViewModel();
                view.DataContext = vm;
                CurrentView = view;
                await vm.LoadAsync();
                StatusMessage = "İş Emri Ek Kriter açıldı";
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToIsEmirleriEkKriter");
                StatusMessage = $"HATA: {ex.Message}";
            }
        }
    }
}
