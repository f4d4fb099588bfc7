/*
 * Builds the main window's navigation menu from the current user's permissions, and switches the
 * main content area or opens separate windows when a menu entry is chosen. LoadNavigationItems
 * empties NavigationGroups and refills it with up to four groups in a fixed order, asking
 * PermissionService at that moment, so the menu matches the permissions held when it last ran.
 * Every menu command is wrapped by NavKomut, which shows the waiting indicator and then calls one
 * Navigate method. Most Navigate methods create a fresh view and view model, assign CurrentView
 * and then await the model's LoadAsync; report screens open their own Window instead. Errors are
 * logged through ErrorLogger and shown in StatusMessage.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Data.Context;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// OnPropertyChanged, the StatusMessage property used by every navigation handler, and the
    /// overridable LoadAsync all come from BaseViewModel. This class owns the menu state and the
    /// object shown in the main area. It creates the screen view models but does not keep
    /// references to them.
    /// </summary>
    public class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds whichever view object was last put in the main area. Handlers that open a separate
        /// Window leave it untouched, so the main area keeps its previous screen while the window
        /// is open.
        /// </summary>
        private object _currentView;
        /// <summary>
        /// Backing field for AiChat. It is assigned once in the constructor and then stays the same
        /// across navigations, unlike the screen view models, which are recreated on every visit.
        /// </summary>
        private AiChatViewModel _aiChat;

        /// <summary>
        /// The auto-property raises no PropertyChanged. The view therefore follows menu changes
        /// through the collection's own notifications. LoadNavigationItems clears and refills this
        /// same instance instead of replacing it, so existing bindings keep pointing at the live
        /// collection.
        /// </summary>
        public ObservableCollection<NavigationGroup> NavigationGroups { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the same instance is
        /// assigned again.
        /// </summary>
        public AiChatViewModel AiChat
        {
            get => _aiChat;
            set { _aiChat = value; OnPropertyChanged(nameof(AiChat)); }
        }

        /// <summary>
        /// AI Asistan panelinin görünürlüğü; "YapayZeka" yetki kodu ile yönetilir.
        /// Her okunuşta yetki yeniden kontrol edilir.
        /// </summary>
        public bool IsAiChatVisible => PermissionService.HasPermission("YapayZeka");

        /// <summary>
        /// The main area's content binds here. Each in-place handler assigns a new view before
        /// awaiting its data load. The screen therefore appears at once with an empty view model
        /// and fills in when LoadAsync finishes. If that load fails, the new view stays shown and
        /// StatusMessage carries the error.
        /// </summary>
        public object CurrentView
        {
            get => _currentView;
            set { _currentView = value; OnPropertyChanged(nameof(CurrentView)); }
        }

        /// <summary>
        /// The three steps depend on their order: the menu builder calls Clear and Add on
        /// NavigationGroups, so the collection must exist first. The menu is built synchronously
        /// here, so it is complete as soon as the object is constructed.
        /// </summary>
        public MainWindowViewModel()
        {
            NavigationGroups = new ObservableCollection<NavigationGroup>();
            // A single chat view model lives for the whole lifetime of the main view model and is
            // not rebuilt when the menu or the current screen changes.
            AiChat = new AiChatViewModel();
            LoadNavigationItems();
        }

        /// <summary>
        /// Runs the same synchronous menu build as the constructor and returns an already completed
        /// task, so awaiting it never yields. Calling it after a permission change rebuilds the
        /// menu from the new PermissionService answers.
        /// </summary>
        public override Task LoadAsync()
        {
            LoadNavigationItems();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Group order is fixed: İşlemler, Tanımlar, then Raporlar and Yönetim, each only under its
        /// own condition. Entries are hidden in three different ways. Some are never added, some
        /// are added with IsVisible false, and a whole group can be left out. Each entry's
        /// Permission string is stored for display or lookup, but visibility here comes only from
        /// the HasPermission calls made in this method.
        /// </summary>
        private void LoadNavigationItems()
        {
            // Without this Clear, the second build (constructor and then LoadAsync) would append a
            // second copy of every group. ObservableCollection reports Clear as a single Reset to
            // bound views.
            NavigationGroups.Clear();

            // 1. İŞLEMLER (EN ÜSTTE)
            var islemlerGroup = new NavigationGroup { Title = "İşlemler", Icon = "PlayCircle" };

            // KIOSK İşlemleri
            islemlerGroup.Items.Add(new NavigationItem
            {
                Title = "KIOSK İşlemleri",
                Icon = "Tablet",
                Permission = null, // Herkes görebilsin
                Command = NavKomut(() => NavigateToKioskIslemleri()),
                IsVisible = true
            });

            // Siparişler (alt kategori)
            var siparislerGroup = new NavigationGroup { Title = "Siparişler", Icon = "ClipboardList" };

            // Order of Add calls is the order shown inside the Siparişler submenu.
            siparislerGroup.Items.Add(new NavigationItem
            {
                Title = "Sipariş Listesi",
                Icon = "ClipboardList",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToSiparisler()),
                IsVisible = true
            });

            siparislerGroup.Items.Add(new NavigationItem
            {
                Title = "İş Emirleri",
                Icon = "Factory",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToIsEmirleri()),
                IsVisible = true
            });

            // Here the item is always added, and its visibility comes from HasPermission with the
            // same code that is stored in Permission. Renaming the code means changing both
            // strings, or the stored Permission and the actual visibility will disagree.
            siparislerGroup.Items.Add(new NavigationItem
            {
                Title = "Sipariş Partileri",
                Icon = "Barcode",
                Permission = "SiparisPartileri", // Kullanıcı Yönetimi'nden "Sipariş Partileri"ne bu kullanıcı için yetki verilmiş olmalı
                Command = NavKomut(() => NavigateToSiparisPartileri()),
                IsVisible = PermissionService.HasPermission("SiparisPartileri")
            });

            // The Siparişler subgroup is always visible, even when the user lacks
            // SiparisPartileri, because its other two entries are open to everyone.
            siparislerGroup.IsVisible = true;
            // Items accepts a NavigationGroup next to NavigationItem entries, which gives the menu
            // a second level here. Siparişler therefore appears as the first nested block under
            // İşlemler, after KIOSK İşlemleri and before Dashboard.
            islemlerGroup.Items.Add(siparislerGroup);

            // Dashboard
            islemlerGroup.Items.Add(new NavigationItem
            {
                Title = "Dashboard",
                Icon = "Home",
                Permission = null, // Herkes görebilsin
                Command = NavKomut(() => NavigateToDashboard()),
                IsVisible = true
            });

            // Hareket Listesi — hareket yetkilerinden en az biri varsa görünür
            if (PermissionService.HasPermission("HammaddeGiris")
                || PermissionService.HasPermission("HammaddeDokum")
                || PermissionService.HasPermission("Uretim")
                || PermissionService.HasPermission("HalUretim")
                || PermissionService.HasPermission("Fire")
                || PermissionService.HasPermission("PaletBozma")
                || PermissionService.HasPermission("AracYerlestirme")
                || PermissionService.HasPermission("CariSevkIkinciKalite")
                || PermissionService.HasPermission("CariSevkMarket")
                || PermissionService.HasPermission("CariSevkHal"))
            {
                // Added only when at least one of the ten codes above is granted. The || chain
                // stops at the first code that returns true. For example, a user holding only
                // "Fire" gets the entry. A user holding none of the codes has no entry at all,
                // rather than a hidden one. Permission is null because the combined check has
                // already happened here.
                islemlerGroup.Items.Add(new NavigationItem
                {
                    Title = "Hareket Listesi",
                    Icon = "FormatListBulleted",
                    Permission = null,
                    Command = NavKomut(() => NavigateToHareketListesi()),
                    IsVisible = true
                });
            }

            // İşlemler is always visible. Because it is added before any other group, it is always
            // the first group in the collection.
            islemlerGroup.IsVisible = true;

            // İşlemler grubunu en üste ekle
            NavigationGroups.Add(islemlerGroup);

            // 2. TANIMLAR (ORTADA)
            var tanimlarGroup = new NavigationGroup { Title = "Tanımlar", Icon = "Settings" };

            // Every one of the fifteen Tanımlar entries has a null Permission and IsVisible true,
            // so this group looks the same for every user.
            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Partiler",
                Icon = "Barcode",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToPartiler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Adresler",
                Icon = "MapMarker",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToAdresler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Bölgeler",
                Icon = "Map",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToBolgeler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Makineler",
                Icon = "Cog",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToMakineler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Vardiyalar",
                Icon = "Clock",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToVardiyalar()),
                IsVisible = true
            });

            // Lojistik Firmaları leads to NavigateToLojistikFirmalar, whose view and model are the
            // LojistikFirma list pair.
            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Lojistik Firmaları",
                Icon = "Truck",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToLojistikFirmalar()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Plakalar",
                Icon = "Car",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToPlakalar()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Paletler",
                Icon = "PackageVariant",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToPaletler()),
                IsVisible = true
            });

            // Paletler and Trans Paletler share the same icon and differ only in title and target
            // handler.
            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Trans Paletler",
                Icon = "PackageVariant",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToTransPaletler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Seleler",
                Icon = "Basket",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToSeleler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Kalite Kodları",
                Icon = "Star",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToKaliteKodlari()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Çeşitler",
                Icon = "Shape",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToCesitler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Renkler",
                Icon = "Palette",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToRenkler()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "GGN Lot No'ları",
                Icon = "Tag",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToGgnLotNolar()),
                IsVisible = true
            });

            tanimlarGroup.Items.Add(new NavigationItem
            {
                Title = "Üreticiler",
                Icon = "Account",
                Permission = null, // Her kullanıcı görebilsin
                Command = NavKomut(() => NavigateToUreticiler()),
                IsVisible = true
            });

            // Always true, so Tanımlar is always the second group.
            tanimlarGroup.IsVisible = true;

            // Tanımlar grubunu ortaya ekle
            NavigationGroups.Add(tanimlarGroup);

            // 3. RAPORLAR
            var raporlarGroup = new NavigationGroup { Title = "Raporlar", Icon = "ChartBar" };

            // Report items are kept in locals instead of being added inline, so their IsVisible
            // flags can be combined into the group's visibility further down.
            var bekleyenSiparislerItem = new NavigationItem
            {
                Title = "Bekleyen Siparişler",
                Icon = "ClockOutline",
                Permission = "BekleyenSiparisler", // Rapor sekmesi yetkisi
                Command = NavKomut(() => NavigateToBekleyenSiparislerRapor())
            };
            // IsVisible is set after the initializer from the same code that Permission holds.
            // Unlike Hareket Listesi, each report item is added to Items whether or not it is
            // visible.
            bekleyenSiparislerItem.IsVisible = PermissionService.HasPermission("BekleyenSiparisler");
            raporlarGroup.Items.Add(bekleyenSiparislerItem);

            var gunlukUretimRaporlariItem = new NavigationItem
            {
                Title = "Günlük Üretim Raporları",
                Icon = "FileChart",
                Permission = "GunlukUretimRaporlari",
                Command = NavKomut(() => NavigateToGunlukUretimRaporlari())
            };
            // Same pattern: the GunlukUretimRaporlari code both labels the item and decides its
            // visibility.
            gunlukUretimRaporlariItem.IsVisible = PermissionService.HasPermission("GunlukUretimRaporlari");
            raporlarGroup.Items.Add(gunlukUretimRaporlariItem);

            var uretimIzlemeItem = new NavigationItem
            {
                Title = "Üretim İzleme",
                Icon = "ChartLine",
                Permission = "UretimIzleme",
                Command = NavKomut(() => NavigateToUretimIzleme())
            };
            uretimIzlemeItem.IsVisible = PermissionService.HasPermission("UretimIzleme");
            raporlarGroup.Items.Add(uretimIzlemeItem);

            var raporlarEkraniItem = new NavigationItem
            {
                Title = "Raporlar (Hareket)",
                Icon = "ChartBoxOutline",
                Permission = "Raporlar",
                Command = NavKomut(() => NavigateToRaporlarEkrani())
            };
            // The "Raporlar (Hareket)" entry is tied to the code "Raporlar", not to any of the
            // movement codes that control Hareket Listesi.
            raporlarEkraniItem.IsVisible = PermissionService.HasPermission("Raporlar");
            raporlarGroup.Items.Add(raporlarEkraniItem);

            var yuklemeRaporuItem = new NavigationItem
            {
                Title = "Yükleme Raporu",
                Icon = "TruckCheckOutline",
                Permission = "YuklemeRaporu",
                Command = NavKomut(() => NavigateToYuklemeRaporu())
            };
            yuklemeRaporuItem.IsVisible = PermissionService.HasPermission("YuklemeRaporu");
            raporlarGroup.Items.Add(yuklemeRaporuItem);

            var hammaddeEnvanterItem = new NavigationItem
            {
                Title = "Hammadde Envanter",
                Icon = "ClipboardListOutline",
                Permission = "HammaddeEnvanter",
                Command = NavKomut(() => NavigateToHammaddeEnvanter())
            };
            // Hammadde Envanter follows the same pattern with the HammaddeEnvanter code. Its
            // handler opens a window without assigning a view model.
            hammaddeEnvanterItem.IsVisible = PermissionService.HasPermission("HammaddeEnvanter");
            raporlarGroup.Items.Add(hammaddeEnvanterItem);

            var fdRaporlariItem = new NavigationItem
            {
                Title = "FD Raporları",
                Icon = "Snowflake",
                Permission = "FdRaporlari",
                Command = NavKomut(() => NavigateToFdRaporlari())
            };
            fdRaporlariItem.IsVisible = PermissionService.HasPermission("FdRaporlari");
            raporlarGroup.Items.Add(fdRaporlariItem);

            var logRaporuItem = new NavigationItem
            {
                Title = "Log Raporu",
                Icon = "ClipboardTextClockOutline",
                Permission = "LogRaporu",
                Command = NavKomut(() => NavigateToLogRaporu())
            };
            // The last report item. Any new report entry must also be added to the OR chain below,
            // or a user whose only report permission is the new one would not get the group at
            // all.
            logRaporuItem.IsVisible = PermissionService.HasPermission("LogRaporu");
            raporlarGroup.Items.Add(logRaporuItem);

            // Raporlar grubu yalnızca en az bir rapor item'ı IsVisible=true ise eklenir.
            raporlarGroup.IsVisible = bekleyenSiparislerItem.IsVisible
                                      || gunlukUretimRaporlariItem.IsVisible
                                      || uretimIzlemeItem.IsVisible
                                      || raporlarEkraniItem.IsVisible
                                      || yuklemeRaporuItem.IsVisible
                                      || hammaddeEnvanterItem.IsVisible
                                      || fdRaporlariItem.IsVisible
                                      || logRaporuItem.IsVisible;

            // Example: a user holding only LogRaporu makes the OR chain true, so the group is
            // added with all eight items, seven of them with IsVisible false. A user holding none
            // of the eight codes gets no Raporlar group in the collection.
            if (raporlarGroup.IsVisible)
            {
                NavigationGroups.Add(raporlarGroup);
            }

            // 4. YÖNETİM (KullaniciYonetimi yetkisi)
            if (PermissionService.HasPermission("KullaniciYonetimi"))
            {
                // Everything in this block requires KullaniciYonetimi. Users without it get no
                // Yönetim group at all. All of its entries therefore set IsVisible true directly,
                // and store KullaniciYonetimi as their Permission.
                var yonetimGroup = new NavigationGroup { Title = "Yönetim", Icon = "ShieldAccount" };

                // Entries appear in the order they are added: Entegrasyon, Kullanıcılar, Yetkiler,
                // Sezonlar, Sezon Parametreleri, the three criteria screens, Veri Alma, and
                // finally AI Hub Yönetimi when it is allowed.
                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Entegrasyon",
                    Icon = "Link",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToEntegrasyon()),
                    IsVisible = true
                });

                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Kullanıcılar",
                    Icon = "Account",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToKullanicilar()),
                    IsVisible = true
                });

                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Yetkiler",
                    Icon = "ShieldAccount",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToYetkiler()),
                    IsVisible = true
                });

                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Sezonlar",
                    Icon = "CalendarMultiple",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToSezonlar()),
                    IsVisible = true
                });

                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Sezon Parametreleri",
                    Icon = "Tune",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToSezonParametreleri()),
                    IsVisible = true
                });

                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Evrak Tipi Kriter",
                    Icon = "FilterCog",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToEvrakTipiKriter()),
                    IsVisible = true
                });

                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Sipariş Ek Kriter",
                    Icon = "FilterVariant",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToSiparisEkKriter()),
                    IsVisible = true
                });

                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "İş Emri Ek Kriter",
                    Icon = "FilterVariantPlus",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToIsEmirleriEkKriter()),
                    IsVisible = true
                });

                // Veri Alma opens in the main area like the other admin screens, through
                // NavigateToVeriAlma.
                yonetimGroup.Items.Add(new NavigationItem
                {
                    Title = "Veri Alma",
                    Icon = "DatabaseImport",
                    Permission = "KullaniciYonetimi",
                    Command = NavKomut(() => NavigateToVeriAlma()),
                    IsVisible = true
                });

                // AI Hub Yönetimi — yalnızca tek bir kullanıcıya açık (ekranın kendi kontrolüyle aynı kural).
                if (IXVONOR.Services.AI.AiGuvenlikServisi.IsMiroliaAdmin())
                {
                    // Two conditions apply here: KullaniciYonetimi from the enclosing block and
                    // IsMiroliaAdmin() above. That check trims the session user's name and ignores
                    // case, so surrounding spaces and letter case do not matter. With no session
                    // user or a null name it is false and the entry is not added.
                    yonetimGroup.Items.Add(new NavigationItem
                    {
                        Title = "AI Hub Yönetimi",
                        Icon = "Robot",
                        Permission = "KullaniciYonetimi",
                        Command = NavKomut(() => NavigateToAiHubYonetim()),
                        IsVisible = true
                    });
                }

                yonetimGroup.IsVisible = true; // Admin submenu'leri için grup görünür
                // Yönetim is always the last group added, after Raporlar when that group is
                // present.
                NavigationGroups.Add(yonetimGroup);
            }
        }

        /// <summary>Menü öğeleri için geçişleri bekleme göstergesine bağlar:
        /// önce gösterge açılır, ardından ekrana geçilir.</summary>
        private ICommand NavKomut(Action git)
        {
            // The returned command calls the action with no parameter and has no can-execute
            // condition of its own here. Because most targets are async void, git() returns at
            // their first await, so the command finishes while the screen's data is still loading.
            return new RelayCommand(() =>
            {
                // The indicator is shown before git runs, so it is already up while the view is
                // being constructed. It is called with BeklemeAyarlari.EkranSn as its only
                // argument.
                BeklemeAyarlari.Goster(BeklemeAyarlari.EkranSn);
                git();
            });
        }

        /// <summary>
        /// Public, so other code can also open the dashboard. Calls that do not go through NavKomut
        /// do not show the waiting indicator. The method is async void, so callers cannot await it.
        /// Any exception from construction or LoadAsync is caught below and never reaches the
        /// caller.
        /// </summary>
        public async void NavigateToDashboard()
        {
            try
            {
                var view = new Views.DashboardView();
                // A new view model is created on each visit, so no state carries over from an
                // earlier dashboard visit.
                var viewModel = new DashboardViewModel();
                view.DataContext = viewModel;
                // CurrentView is assigned before the load. If LoadAsync throws, the new, partly
                // loaded view remains on screen and only StatusMessage reports the failure.
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Dashboard açıldı";
            }
            catch (Exception ex)
            {
                // Log context strings in this file are either prefixed with "MainWindowViewModel."
                // or are the bare method name. Search the logs for both forms.
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToDashboard");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Same create, bind, show, load sequence as the dashboard, reached from the first İşlemler
        /// entry, which every user sees.
        /// </summary>
        private async void NavigateToKioskIslemleri()
        {
            try
            {
                var view = new Views.KioskIslemlerView();
                var viewModel = new KioskIslemlerViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "KIOSK İşlemleri açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToKioskIslemleri");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Opens a separate, non-modal Window. Each click creates another window and another view
        /// model, so repeated clicks give several independent windows. Show returns at once, so the
        /// data load below runs while the window is already visible.
        /// </summary>
        private async void NavigateToBekleyenSiparislerRapor()
        {
            try
            {
                var window = new Views.BekleyenSiparislerWindow();
                var viewModel = new BekleyenSiparislerViewModel();
                window.DataContext = viewModel;
                window.Show();
                await viewModel.LoadAsync();
                StatusMessage = "Bekleyen Siparişler açıldı";
            }
            catch (Exception ex)
            {
                // If the load fails, the window stays open with whatever the view model holds. The
                // error only reaches the main window's StatusMessage.
                ErrorLogger.Log(ex, "MainWindowViewModel.BekleyenSiparisler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToGunlukUretimRaporlari()
        {
            // Günlük Üretim Raporları kendi pencerelerinde açılır.
            try
            {
                var window = new Views.GunlukUretimRaporlariWindow();
                var viewModel = new GunlukUretimRaporlariViewModel();
                window.DataContext = viewModel;
                // The window is shown before the data load starts, matching the other report
                // handlers.
                window.Show();
                await viewModel.LoadAsync();
                StatusMessage = "Günlük Üretim Raporları açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.GunlukUretimRaporlari");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Not async. Instead of awaiting LoadAsync, it calls the view model's Baslat synchronously
        /// after the window is shown. An exception from Baslat is caught below, but the window has
        /// already been displayed by then.
        /// </summary>
        private void NavigateToUretimIzleme()
        {
            try
            {
                var window = new Views.UretimIzlemeWindow();
                var viewModel = new UretimIzlemeViewModel();
                window.DataContext = viewModel;
                window.Show();
                viewModel.Baslat();
                StatusMessage = "Üretim İzleme açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.UretimIzleme");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Only a window is created here. No DataContext is assigned and nothing is awaited, so the
        /// status message is set immediately after Show.
        /// </summary>
        private void NavigateToRaporlarEkrani()
        {
            try
            {
                var window = new Views.RaporlarWindow();
                window.Show();
                StatusMessage = "Raporlar açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.RaporlarEkrani");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToYuklemeRaporu()
        {
            try
            {
                // Each click opens another Yükleme Raporu window with its own view model.
                var window = new Views.YuklemeRaporuWindow();
                var viewModel = new YuklemeRaporuViewModel();
                window.DataContext = viewModel;
                window.Show();
                await viewModel.LoadAsync();
                StatusMessage = "Yükleme Raporu açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.YuklemeRaporu");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private void NavigateToHammaddeEnvanter()
        {
            try
            {
                var window = new Views.HammaddeEnvanterWindow();
                window.Show();
                StatusMessage = "Hammadde Envanter açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.HammaddeEnvanter");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToFdRaporlari()
        {
            try
            {
                // Same window pattern: bind, show, then await the load, and report success only
                // after the load finishes.
                var window = new Views.FdRaporlariWindow();
                var viewModel = new FdRaporlariViewModel();
                window.DataContext = viewModel;
                window.Show();
                await viewModel.LoadAsync();
                StatusMessage = "FD Raporları açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.FdRaporlari");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToLogRaporu()
        {
            try
            {
                // The Log Raporu window gets its own LogRaporuViewModel, and its data load is
                // awaited after Show.
                var window = new Views.LogRaporuWindow();
                var viewModel = new LogRaporuViewModel();
                window.DataContext = viewModel;
                window.Show();
                await viewModel.LoadAsync();
                StatusMessage = "Log Raporu açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.LogRaporu");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// No menu entry built above targets this method. It is public, so callers invoke it
        /// directly and get no waiting indicator from NavKomut. It loads a new, empty
        /// order-creation view model into the main area.
        /// </summary>
        public async void NavigateToSiparisOlustur()
        {
            try
            {
                var view = new Views.SiparisOlusturView();
                var viewModel = new SiparisOlusturViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Sipariş Oluştur açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToSiparisOlustur");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        // Verilen siparişi tam ekran SiparisOlusturWindow'da açar.
        public async void NavigateToSiparisOlusturWithSiparis(int siparisLogicalRef)
        {
            // Unlike NavigateToSiparisOlustur, this opens a separate window and passes the order
            // reference to the view model constructor. Calling it twice with the same reference
            // opens two windows.
            try
            {
                var window = new Views.SiparisOlusturWindow();
                var viewModel = new SiparisOlusturViewModel(siparisLogicalRef);
                window.DataContext = viewModel;
                window.Show();
                await viewModel.LoadAsync();
                StatusMessage = "Sipariş tam ekran açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToSiparisOlusturWithSiparis");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private void NavigateToHareketGiris()
        {
            StatusMessage = "Hareket Giriş özelliği yakında eklenecek";
        }

        /// <summary>
        /// Reached only from the Hareket Listesi entry, which exists only when one of the ten
        /// movement codes is granted.
        /// </summary>
        private async void NavigateToHareketListesi()
        {
            try
            {
                var view = new Views.HareketListView();
                var viewModel = new HareketListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Hareket Listesi açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToHareketListesi");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Target of the Sipariş Listesi entry, which every user sees. It shows the master order
        /// list in the main area.
        /// </summary>
        private async void NavigateToSiparisler()
        {
            try
            {
                var view = new Views.SiparisMasterListView();
                var viewModel = new SiparisMasterListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Siparişler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSiparisler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Target of the Sipariş Partileri entry, whose visibility comes from the SiparisPartileri
        /// code.
        /// </summary>
        private async void NavigateToSiparisPartileri()
        {
            try
            {
                var view = new Views.SiparisPartileriView();
                var viewModel = new SiparisPartileriViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Sipariş Partileri açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "MainWindowViewModel.NavigateToSiparisPartileri");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Public like the dashboard handler. It also backs the İş Emirleri menu entry under
        /// Siparişler.
        /// </summary>
        public async void NavigateToIsEmirleri()
        {
            try
            {
                var view = new Views.IsEmriListView();
                var viewModel = new IsEmriListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "İş Emirleri açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToIsEmirleri");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Reached from the Yönetim group, so only users holding KullaniciYonetimi get a menu entry
        /// for it.
        /// </summary>
        private async void NavigateToKullanicilar()
        {
            try
            {
                var view = new Views.KullaniciListView();
                var viewModel = new KullaniciListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Kullanıcılar açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToKullanicilar");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Second Yönetim entry. Same in-place sequence with a fresh YetkiListViewModel on every
        /// visit.
        /// </summary>
        private async void NavigateToYetkiler()
        {
            try
            {
                var view = new Views.YetkiListView();
                var viewModel = new YetkiListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Yetkiler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToYetkiler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// First Tanımlar entry. Like all Tanımlar handlers, it replaces CurrentView and then
        /// awaits the list's LoadAsync.
        /// </summary>
        private async void NavigateToPartiler()
        {
            try
            {
                var view = new Views.PartiListView();
                var viewModel = new PartiListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Partiler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToPartiler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Each visit builds a new Adres list view and model, so filters or selections from a
        /// previous visit are not kept.
        /// </summary>
        private async void NavigateToAdresler()
        {
            try
            {
                var view = new Views.AdresListView();
                var viewModel = new AdresListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Adresler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToAdresler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToBolgeler()
        {
            try
            {
                var view = new Views.BolgeListView();
                var viewModel = new BolgeListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Bölgeler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToBolgeler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Same pattern for Makineler: the view is visible before its list has loaded.
        /// </summary>
        private async void NavigateToMakineler()
        {
            try
            {
                var view = new Views.MakineListView();
                var viewModel = new MakineListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Makineler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToMakineler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToVardiyalar()
        {
            try
            {
                var view = new Views.VardiyaListView();
                var viewModel = new VardiyaListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Vardiyalar açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToVardiyalar");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToLojistikFirmalar()
        {
            try
            {
                var view = new Views.LojistikFirmaListView();
                var viewModel = new LojistikFirmaListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Lojistik Firmaları açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToLojistikFirmalar");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// A failure during load leaves the Plaka list view in the main area and puts "HATA: " plus
        /// the exception message into StatusMessage.
        /// </summary>
        private async void NavigateToPlakalar()
        {
            try
            {
                var view = new Views.PlakaListView();
                var viewModel = new PlakaListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Plakalar açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToPlakalar");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToPaletler()
        {
            try
            {
                var view = new Views.PaletListView();
                var viewModel = new PaletListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Paletler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToPaletler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Trans Paletler uses its own view and view model pair, separate from Paletler.
        /// </summary>
        private async void NavigateToTransPaletler()
        {
            try
            {
                var view = new Views.TransPaletListView();
                var viewModel = new TransPaletListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Trans Paletler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToTransPaletler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToSeleler()
        {
            try
            {
                var view = new Views.SeleListView();
                var viewModel = new SeleListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Seleler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSeleler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// The Kalite Kodları entry maps to the KaliteKodu list pair.
        /// </summary>
        private async void NavigateToKaliteKodlari()
        {
            try
            {
                var view = new Views.KaliteKoduListView();
                var viewModel = new KaliteKoduListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Kalite Kodları açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToKaliteKodlari");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToCesitler()
        {
            try
            {
                var view = new Views.CesitListView();
                var viewModel = new CesitListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Çeşitler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToCesitler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToRenkler()
        {
            try
            {
                var view = new Views.RenkListView();
                var viewModel = new RenkListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Renkler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToRenkler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Sezonlar is a Yönetim entry even though it sits among the Tanımlar handlers in this
        /// file.
        /// </summary>
        private async void NavigateToSezonlar()
        {
            try
            {
                var view = new Views.SezonListView();
                var viewModel = new SezonListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Sezonlar açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSezonlar");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// The GGN Lot No'ları entry maps to the GgnLotNo list pair.
        /// </summary>
        private async void NavigateToGgnLotNolar()
        {
            try
            {
                var view = new Views.GgnLotNoListView();
                var viewModel = new GgnLotNoListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "GGN Lot No'ları açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToGgnLotNolar");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToUreticiler()
        {
            try
            {
                var view = new Views.UreticiListView();
                var viewModel = new UreticiListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Üreticiler açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToUreticiler");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Target of the first Yönetim entry, Entegrasyon.
        /// </summary>
        private async void NavigateToEntegrasyon()
        {
            try
            {
                var view = new Views.EntegrasyonListView();
                var viewModel = new EntegrasyonListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Entegrasyon açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToEntegrasyon");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToSezonParametreleri()
        {
            try
            {
                var view = new Views.SezonParametreListView();
                var viewModel = new SezonParametreListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Sezon Parametreleri açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSezonParametreleri");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// Target of the Veri Alma entry. Its view and model are named VeriAlmaView and
        /// VeriAlmaViewModel, without the List suffix the other admin screens use.
        /// </summary>
        private async void NavigateToVeriAlma()
        {
            try
            {
                var view = new Views.VeriAlmaView();
                var viewModel = new VeriAlmaViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Veri Alma açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToVeriAlma");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// The method itself makes no check. Its only menu entry is added when both
        /// KullaniciYonetimi and the AiGuvenlikServisi admin check pass.
        /// </summary>
        private async void NavigateToAiHubYonetim()
        {
            try
            {
                var view = new Views.AiHubYonetimView();
                var viewModel = new AiHubYonetimViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "AI Hub Yönetimi açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToAiHubYonetim");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// This handler and the next two back the three criteria entries at the end of the Yönetim
        /// group.
        /// </summary>
        private async void NavigateToEvrakTipiKriter()
        {
            try
            {
                var view = new Views.EvrakTipiKriterListView();
                var viewModel = new EvrakTipiKriterListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Evrak Tipi Kriter açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToEvrakTipiKriter");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        private async void NavigateToSiparisEkKriter()
        {
            try
            {
                var view = new Views.SiparisEkKriterListView();
                var viewModel = new SiparisEkKriterListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "Sipariş Ek Kriter açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToSiparisEkKriter");
                StatusMessage = "HATA: " + ex.Message;
            }
        }

        /// <summary>
        /// The İş Emri Ek Kriter entry maps to IsEmirleriEkKriter, the last handler in the file. It
        /// follows the same in-place sequence.
        /// </summary>
        private async void NavigateToIsEmirleriEkKriter()
        {
            try
            {
                var view = new Views.IsEmirleriEkKriterListView();
                var viewModel = new IsEmirleriEkKriterListViewModel();
                view.DataContext = viewModel;
                CurrentView = view;
                await viewModel.LoadAsync();
                StatusMessage = "İş Emri Ek Kriter açıldı";
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex, "NavigateToIsEmirleriEkKriter");
                StatusMessage = "HATA: " + ex.Message;
            }
        }
    }
}
