/*
 * Drives the login screen. It holds the SQL Server connection fields, the login name and password,
 * the firm choice and the kiosk settings as bindable properties, and each setter raises
 * PropertyChanged. The constructor seeds the connection fields from the IxvonorConnection entry of
 * the app config, when that entry is present, and loads the last login name. LoginAsync rebuilds
 * the connection string from the current fields, prepares the database and loads the active firm
 * list. It then authenticates, fills CurrentUserSession and writes the connection, firm and period
 * back to the config before raising OnLoginSuccess. KullaniciSec offers a dialog for picking a
 * login name from the active users table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.Services.DatabaseSetup;
using IXVONOR.Services.Config;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Login ekranı ViewModel
    /// </summary>
    public class LoginViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These are built once in the constructor from the connection fields as they stood then.
        /// LoginAsync creates its own services from the current fields, so edits made on screen
        /// take effect there.
        /// </summary>
        private readonly IAuthService _authService;
        private readonly IDatabaseSetupService _databaseSetupService;
        
        // Bağlantı ayarları

        private string _serverIp = "192.168.16.18";
        /// <summary>
        /// These are fallback connection values, used only when the config holds no usable
        /// IxvonorConnection string; otherwise the constructor overwrites all four.
        /// </summary>
        private string _databaseName = "TIGER3";
        private string _userId = "sqluser";
        private string _password = "CHANGE_ME";

        // Login bilgileri
        private string _kullaniciAdi;
        private string _sifre;

        // UI durumları
        private bool _isBusy;
        private string _statusMessage;
        private bool _showProgress;

        // Firma seçimi
        private List<FirmaBilgisi> _firmaListesi;
        private FirmaBilgisi _seciliFirma;
        
        // Kiosk ve Com Port
        private int _kioskNo;
        private string _comPortNumarasi;

        public LoginViewModel()
        {
            // Varsayılanlar App.config'teki IxvonorConnection'dan gelir (başarılı girişte oraya yazılır)
            var ayar = ConfigurationManager.ConnectionStrings["IxvonorConnection"]?.ConnectionString;
            // A missing entry and a blank one are treated alike: both keep the field defaults.
            if (!string.IsNullOrWhiteSpace(ayar))
            {
                // The builder parses the stored string, so a string written by LoginAsync on an
                // earlier successful login comes back here as the four fields the screen shows.
                var b = new SqlConnectionStringBuilder(ayar);
                // The values go to the fields, not the properties, so no PropertyChanged is raised
                // here.
                _serverIp = b.DataSource; _databaseName = b.InitialCatalog; _userId = b.UserID; _password = b.Password;
            }

            // Bağlantı stringini oluştur
            var connectionString = BuildConnectionString();

            _authService = new AuthService(new IxvonorDbContext(connectionString));
            _databaseSetupService = new DatabaseSetupService(connectionString);

            // The can-execute delegate reads IsBusy, which LoginAsync sets for the length of the
            // attempt. Because the lambda is async, the command returns at the first await and the
            // bool result is dropped.
            LoginCommand = new RelayCommand(async () => await LoginAsync(), () => !IsBusy);
            KullaniciSecCommand = new RelayCommand(KullaniciSec);
            KullaniciListesi = new ObservableCollection<IxvonorKullanici>();
            
            // Config'den Kiosk bilgilerini yükle
            _kioskNo = ConfigHelper.GetKioskNo();
            _comPortNumarasi = ConfigHelper.GetComPortNumarasi();
            
            // This runs last and sets KullaniciAdi through the property, so a name saved by a
            // previous login appears in the box.
            LoadLastUsername();
        }

        public string KullaniciAdi
        {
            get => _kullaniciAdi;
            set
            {
                _kullaniciAdi = value;
                OnPropertyChanged(nameof(KullaniciAdi));
            }
        }

        public string Sifre
        {
            get => _sifre;
            set
            {
                _sifre = value;
                OnPropertyChanged(nameof(Sifre));
            }
        }

        /// <summary>
        /// Sunucu IP adresi
        /// </summary>
        public string ServerIp
        {
            get => _serverIp;
            set
            {
                _serverIp = value;
                OnPropertyChanged(nameof(ServerIp));
            }
        }

        /// <summary>
        /// Veritabanı adı - LOGO ERP FİRMA/DÖNEM veritabanı (ör: LOGO_126_E2025)
        /// </summary>
        public string DatabaseName
        {
            get => _databaseName;
            set
            {
                _databaseName = value;
                OnPropertyChanged(nameof(DatabaseName));
            }
        }

        /// <summary>
        /// Kullanıcı ID
        /// </summary>
        public string UserId
        {
            get => _userId;
            set
            {
                _userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        /// <summary>
        /// Şifre
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public bool ShowProgress
        {
            get => _showProgress;
            set
            {
                _showProgress = value;
                OnPropertyChanged(nameof(ShowProgress));
            }
        }

        public List<FirmaBilgisi> FirmaListesi
        {
            get => _firmaListesi;
            set
            {
                _firmaListesi = value;
                OnPropertyChanged(nameof(FirmaListesi));
            }
        }

        public FirmaBilgisi SeciliFirma
        {
            get => _seciliFirma;
            set
            {
                _seciliFirma = value;
                OnPropertyChanged(nameof(SeciliFirma));
            }
        }
        
        /// <summary>
        /// LoginAsync reads the backing field, so whatever value is here at login time is the kiosk
        /// number looked up in IXVONOR_KIOSKLAR.
        /// </summary>
        public int KioskNo
        {
            get => _kioskNo;
            set
            {
                _kioskNo = value;
                OnPropertyChanged(nameof(KioskNo));
            }
        }
        
        /// <summary>
        /// LoginAsync may replace this with the database value, but that write goes to the field
        /// and bypasses this setter, so no change notification follows.
        /// </summary>
        public string ComPortNumarasi
        {
            get => _comPortNumarasi;
            set
            {
                _comPortNumarasi = value;
                OnPropertyChanged(nameof(ComPortNumarasi));
            }
        }

        /// <summary>
        /// KullaniciSec clears and refills this same instance on each call and hands it to the
        /// selection dialog.
        /// </summary>
        public ObservableCollection<IxvonorKullanici> KullaniciListesi { get; set; }

        public ICommand LoginCommand { get; }
        public ICommand KullaniciSecCommand { get; }

        /// <summary>
        /// Login işlemini gerçekleştirir
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            // This returns true only when authentication succeeds. Every false return and every
            // thrown path still reaches the finally block that clears IsBusy and ShowProgress.
            try
            {

                IsBusy = true;
                StatusMessage = "Bağlantı kontrol ediliyor...";
                ShowProgress = true;

                // Connection string'i oluştur
                var connectionString = BuildConnectionString();
                // This status is shown just before setup starts; the UpdateStatus callback lets
                // the setup service replace it with its own progress text.
                StatusMessage = $"Bağlantı: {ServerIp}/{DatabaseName}";

                // Init Database Services
                var dbSetup = new DatabaseSetupService(connectionString);

                // 1. Veritabanı ve Tabloları Hazırla (Sessizce)
                // Config'den FirmaNo ve DonemNo'yu al, yoksa varsayılan kullan
                var firmaNo = System.Configuration.ConfigurationManager.AppSettings["LogoFirmCode"] ?? "126";
                // Both keys are written by this method on a successful login, so the firm and
                // period chosen last time feed the next setup. Only a missing key falls back to
                // 126 and 01.
                var donemNo = System.Configuration.ConfigurationManager.AppSettings["LogoPeriodCode"] ?? "01";
                // This is awaited before any query in this method, so the firm list, default user
                // and authentication steps run after setup. An exception here goes straight to the
                // catch and shows the warning window.
                await dbSetup.SetupDatabaseAsync(connectionString, UpdateStatus, firmaNo, donemNo);

                // FirmaListesi'ni yükle
                StatusMessage = "Firma listesi yükleniyor...";
                // This replaces FirmaListesi. When the list is non-empty it keeps the earlier pick
                // or takes the first row, and when the query fails it substitutes the 126/01
                // default.
                await LoadFirmaListesiAsync(connectionString);
                
                // Eğer FirmaListesi'nden seçili değilse, kullanıcıya seçtir
                if (SeciliFirma == null && FirmaListesi != null && FirmaListesi.Count > 0)
                {
                    // Login stops here without authenticating. IsBusy and ShowProgress are cleared
                    // here and again in finally.
                    StatusMessage = "Lütfen bir firma seçin";
                    IsBusy = false;
                    ShowProgress = false;
                    return false;
                }

                // 2. Varsayılan admin kullanıcısını oluştur (SETUP KULLANICISI)
                StatusMessage = "Varsayılan kullanıcı kontrol ediliyor...";
                // This runs on each login attempt that gets this far, before the entered
                // credentials are checked.
                await dbSetup.CreateDefaultAdminUserAsync();

                // 3. Kullanıcı doğrula (GİRİŞ YAPAN KULLANICI)
                StatusMessage = "Kullanıcı doğrulanıyor...";
                // A fresh context is built from this attempt's connection string, so
                // authentication queries the server and database now on screen, not the ones from
                // construction time.
                var authService = new AuthService(new IxvonorDbContext(connectionString));
                var user = authService.Authenticate(KullaniciAdi, Sifre);
                
                // A null user covers both an unknown name and a wrong password; the message below
                // does not tell them apart.
                if (user != null)
                {
                    StatusMessage = $"Giriş başarılı! Hoş geldin {user.AdiSoyadi}";

                    // Son kullanıcıyı kaydet
                    SaveLastUsername(KullaniciAdi);

                    // TÜM BİLGİLERİ SESSION'A KAYDET
                    CurrentUserSession.ConnectionString = connectionString;
                    // Giriş/ekran/rapor bekleme süreleri (IXVONOR_SISTEMPARAMETRELERI)
                    Services.BeklemeAyarlari.Yukle(connectionString);
                    // Seçili firma ve dönem bilgilerini kaydet
                    if (SeciliFirma != null)
                    {
                        // When no firm is selected, these three session fields are not assigned
                        // here and keep their earlier values.
                        CurrentUserSession.SeciliFirmaNo = SeciliFirma.FirmaNo;
                        CurrentUserSession.SeciliDonemNo = SeciliFirma.DonemNo;
                        CurrentUserSession.SeciliFirmaLogicalRef = SeciliFirma.FirmaId;
                    }
                    
                    // Kiosk bilgilerini kaydet (C# config'den)
                    CurrentUserSession.KioskNumarasi = _kioskNo;
                    // The config COM port goes into the session first, so it stands if the kiosk
                    // lookup below finds no row or throws.
                    CurrentUserSession.ComPortNumarasi = _comPortNumarasi;
                    
                    // Veritabanından Kiosk LogicalRef'ini al (opsiyonel)
                    try
                    {
                        using (var conn = new SqlConnection(connectionString))
                        {
                            await conn.OpenAsync();
                            // The query is parameterised by kiosk number, and only the first
                            // returned row is read.
                            using (var cmd = new SqlCommand("SELECT LOGICALREF, COMPORTNUMARASI FROM IXVONOR_KIOSKLAR WHERE KIOSKNUMARASI = @KioskNo", conn))
                            {
                                cmd.Parameters.AddWithValue("@KioskNo", _kioskNo);
                                
                                using (var reader = await cmd.ExecuteReaderAsync())
                                {
                                    if (await reader.ReadAsync())
                                    {
                                        // Example: with kiosk 3 in the config and a row whose
                                        // COMPORTNUMARASI is NULL, the "as string" cast gives null
                                        // for DBNull, so the session keeps the config port. If the
                                        // row holds COM5, both the session and the field become
                                        // COM5.
                                        CurrentUserSession.KioskId = Convert.ToInt32(reader["LOGICALREF"]);
                                        // Veritabanındaki COM Port değerini kullan
                                        CurrentUserSession.ComPortNumarasi = reader["COMPORTNUMARASI"] as string ?? _comPortNumarasi;
                                        _comPortNumarasi = CurrentUserSession.ComPortNumarasi;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Kiosk tablosu yoksa veya hata varsa config değerlerini kullan
                    }

                    // Kullanıcı bilgilerini de kaydet (KKodu olarak kullanıcı adı kullanılıyor)
                    CurrentUserSession.KullaniciAdi = user.KullaniciAdi;
                    // The session name comes from the authenticated user record, not from the text
                    // typed on screen.
                    CurrentUserSession.KullaniciLogicalRef = user.LogicalRef;
                    
                    // App.config'i de güncelle (runtime'da connection string'i kaydet)
                    try
                    {
                        // This opens the executable's own config file. The connection string and
                        // both firm settings are written together by the single Save call below.
                        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        // The indexer returns null when no "IxvonorConnection" entry exists. The
                        // assignment then throws, and the catch below skips the whole config save,
                        // including the firm and period settings.
                        config.ConnectionStrings.ConnectionStrings["IxvonorConnection"].ConnectionString = connectionString;
                        
                        // FirmaNo ve DonemNo'yu appSettings'e kaydet (Logo Sync için)
                        SaveSetting(config, "LogoFirmCode", SeciliFirma?.FirmaNo.ToString() ?? "126");
                        // With no firm selected, both keys get 126 and 01. Otherwise FirmaNo is
                        // written as decimal text, such as 126, and DonemNo is written as loaded.
                        SaveSetting(config, "LogoPeriodCode", SeciliFirma?.DonemNo ?? "01");
                        
                        config.Save(ConfigurationSaveMode.Modified);
                        // Refreshing both sections makes later ConfigurationManager reads in this
                        // process see the saved values instead of cached ones. That includes a new
                        // instance's constructor and the appSettings reads at the top of
                        // LoginAsync.
                        ConfigurationManager.RefreshSection("connectionStrings");
                        ConfigurationManager.RefreshSection("appSettings");
                    }
                    catch
                    {
                        // Config güncellenemezse bile devam et, session'dan alınacak
                    }
                    
                    // Kısa bir bekleme
                    await Task.Delay(500);
                    
                    // Event ile ana pencereyi bilgilendir
                    OnLoginSuccess?.Invoke();
                    
                    // OnLoginSuccess has already run by this point, half a second after the
                    // success message was set. IsBusy and ShowProgress are cleared only
                    // afterwards, in finally.
                    return true;
                }
                else
                {
                    // Bad credentials only set the status line; unlike the catch below, no message
                    // window opens.
                    StatusMessage = $"Hata: Kullanıcı '{KullaniciAdi}' bulunamadı veya şifre yanlış";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Up to three levels of messages are joined. For example, outer "A", inner "B" and
                // its inner "C" give "Hata: A", then "\nInner: B", then "\nInner2: C". Deeper
                // inner exceptions are left out.
                string detayliHata = $"Hata: {ex.Message}";
                
                // Inner exception varsa ekle
                if (ex.InnerException != null)
                {
                    detayliHata += $"\nInner: {ex.InnerException.Message}";
                }
                
                // Daha detaylı hata mesajı için inner exception'a da bak
                if (ex.InnerException?.InnerException != null)
                {
                    detayliHata += $"\nInner2: {ex.InnerException.InnerException.Message}";
                }
                
                // The same text goes to the status line and to a warning window.
                StatusMessage = detayliHata;
                
                // Kullanıcıya da gösterilecek uyarı
                BilgiMesajWindow.Goster("Login Hatası", detayliHata, BilgiMesajWindow.BilgiTipi.Uyari);
                
                return false;
            }
            finally
            {
                IsBusy = false;
                ShowProgress = false;
            }
        }

        /// <summary>
        /// Firma listesini veritabanından yükler
        /// </summary>
        public async Task LoadFirmaListesiAsync(string connectionString)
        {
            // Kullanıcının listede seçtiği firma yeniden yüklemeden sonra da seçili kalır.
            var oncekiFirmaId = SeciliFirma?.FirmaId;
            // Any failure here, including a missing IXVONOR_ENTEGRASYON table, ends in the catch
            // with a one-entry default list, so this method does not pass exceptions to
            // LoginAsync.
            try
            {

                var firmaListesi = new List<FirmaBilgisi>();
                
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    
                    var query = "SELECT LOGICALREF, FIRMAID, DONEMNO FROM IXVONOR_ENTEGRASYON WHERE AKTIF = 1";
                    
                    using (var cmd = new SqlCommand(query, conn))
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var logicalRef = Convert.ToInt32(reader["LOGICALREF"]);
                            // LOGICALREF becomes FirmaId and FIRMAID becomes FirmaNo. A NULL in
                            // either makes Convert.ToInt32 throw, which drops the whole list to
                            // the default.
                            var firmaNo = Convert.ToInt32(reader["FIRMAID"]);
                            // A NULL DONEMNO reads as DBNull, whose ToString gives an empty
                            // string, so the display text becomes "Firma 126 - Dönem ".
                            var donemNo = reader["DONEMNO"]?.ToString();
                            
                            firmaListesi.Add(new FirmaBilgisi
                            {
                                FirmaId = logicalRef,
                                FirmaNo = firmaNo,
                                DonemNo = donemNo,
                                DisplayText = $"Firma {firmaNo} - Dönem {donemNo}"
                            });
                        }
                    }
                }
                
                FirmaListesi = firmaListesi;
                
                // Eğer firma bulunmuyorsa, varsayılan firmayı ekle
                if (firmaListesi.Count > 0)
                {
                    // The row the user had chosen stays selected; with none chosen, the first active
                    // row is taken (whichever SQL Server returns first, because the query has no ORDER BY).
                    SeciliFirma = firmaListesi.FirstOrDefault(f => f.FirmaId == oncekiFirmaId) ?? firmaListesi[0];
                }
                else
                {
                    // Varsayılan firmayı oluştur
                    var varsayilanFirma = new FirmaBilgisi
                    {
                        FirmaId = 0,
                        FirmaNo = 126,
                        DonemNo = "01",
                        DisplayText = "Firma 126 - Dönem 01 (Varsayılan)"
                    };
                    // FirmaId 0 marks this made-up entry. LoginAsync copies it into the session as
                    // the firm logical reference, just as it would a real row.
                    firmaListesi.Add(varsayilanFirma);
                    FirmaListesi = firmaListesi;
                    SeciliFirma = varsayilanFirma;
                }
            }
            catch (Exception ex)
            {
                // When this method is called from LoginAsync, that method's next status line
                // replaces this message as soon as the call returns.
                StatusMessage = $"Firma listesi yüklenemedi: {ex.Message}";
                
                // Varsayılan firmayı oluştur
                var varsayilanFirma = new FirmaBilgisi
                {
                    FirmaId = 0,
                    FirmaNo = 126,
                    DonemNo = "01",
                    DisplayText = "Firma 126 - Dönem 01 (Varsayılan)"
                };
                FirmaListesi = new List<FirmaBilgisi> { varsayilanFirma };
                SeciliFirma = varsayilanFirma;
            }
        }

        /// <summary>
        /// This is raised only from LoginAsync after successful authentication, once the session is
        /// filled and the config save has been attempted.
        /// </summary>
        public event Action OnLoginSuccess;

        /// <summary>
        /// Son kullanıcı adını yükle - Runtime appSettings'den
        /// </summary>
        private void LoadLastUsername()
        {
            // This reads the value that SaveLastUsername writes. A missing or blank key leaves
            // KullaniciAdi unchanged.
            try
            {
                // Runtime appSettings'den oku
                string lastUsername = ConfigurationManager.AppSettings["LastUsername"];
                if (!string.IsNullOrWhiteSpace(lastUsername))
                {
                    KullaniciAdi = lastUsername;
                }
            }
            catch (Exception)
            {
                // Hata olursa sessizce devam et
            }
        }

        /// <summary>
        /// Son kullanıcı adını kaydet - Runtime appSettings'e yazar
        /// </summary>
        private void SaveLastUsername(string username)
        {
            try
            {
                // Runtime'da appSettings'e kaydet
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // SaveSetting adds the key on the first save and overwrites it afterwards.
                // Refreshing appSettings lets a later LoadLastUsername in this process see the new
                // name.
                SaveSetting(config, "LastUsername", username);
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception)
            {
                // Hata olursa sessizce devam et
            }
        }

        /// <summary>
        /// This is passed to SetupDatabaseAsync as its progress callback; each message simply
        /// replaces StatusMessage.
        /// </summary>
        private void UpdateStatus(string message)
        {
            StatusMessage = message;
        }

        #region Kullanıcı Seçme İşlemleri

        /// <summary>
        /// Kullanıcı seçme penceresini aç
        /// </summary>
        private void KullaniciSec()
        {
            // This uses the connection fields as they are now on screen and reads with synchronous
            // calls, so the calling thread waits for the connection and the query.
            try
            {
                // Kullanıcı listesini yükle (veritabanından)
                StatusMessage = "Kullanıcılar yükleniyor...";

                // Veritabanı bağlantısını oluştur
                string connectionString = BuildConnectionString();

                // Bağlantı stringi boşsa hata göster
                if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(ServerIp))
                {
                    // An empty server field stops the method here, before any connection is tried.
                    StatusMessage = "Hata: Veritabanı bağlantı bilgileri eksik. Lütfen önce Veritabanı Ayarlarını kontrol edin.";
                    BilgiMesajWindow.Goster("Bağlantı Hatası", 
                        "Veritabanı bağlantı bilgileri eksik.\n\nLütfen 'Veritabanı Ayarları' bölümünü kontrol edin:", 
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Aktif kullanıcıları getir
                    using (var cmd = new SqlCommand(
                        "SELECT LOGICALREF, KULLANICIADI, ADISOYADI FROM IXVONOR_KULLANICILAR WHERE AKTIF = 1 ORDER BY KULLANICIADI",
                        conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The list is cleared only once the reader is open, so a failed open or
                        // query leaves the previous list in place.
                        KullaniciListesi.Clear();

                        while (reader.Read())
                        {
                            // A NULL ADISOYADI reads as DBNull, whose ToString gives an empty
                            // string.
                            KullaniciListesi.Add(new IxvonorKullanici
                            {
                                LogicalRef = Convert.ToInt32(reader["LOGICALREF"]),
                                KullaniciAdi = reader["KULLANICIADI"].ToString(),
                                AdiSoyadi = reader["ADISOYADI"]?.ToString() ?? ""
                            });
                        }
                    }
                }

                if (KullaniciListesi.Count == 0)
                {
                    StatusMessage = "Kullanıcı listesi boş.";
                    BilgiMesajWindow.Goster("Bilgi", "Aktif kullanıcı bulunamadı.", 
                        BilgiMesajWindow.BilgiTipi.Bilgi);
                    return;
                }

                // Kullanıcı seçme penceresini aç
                var secimPenceresi = new KullaniciSecWindow(KullaniciListesi);
                // The dialog is modal. Only a true result counts as a choice; false or null is
                // reported as cancelled.
                bool? dialogSonuc = secimPenceresi.ShowDialog();

                if (dialogSonuc == true)
                {
                    // Only the login name is copied; the password field keeps its current value.
                    KullaniciAdi = secimPenceresi.SeciliKullanici.KullaniciAdi;
                    StatusMessage = $"Kullanıcı seçildi: {secimPenceresi.SeciliKullanici.KullaniciAdi}";
                }
                else
                {
                    StatusMessage = "Kullanıcı seçimi iptal edildi.";
                }
            }
            catch (SqlException sqlEx)
            {
                // Invalid object name = Tablo yok
                if (sqlEx.Message.Contains("Invalid object name") && sqlEx.Message.Contains("IXVONOR_KULLANICILAR"))
                {
                    // The missing-table case is recognised only when the SQL Server message text
                    // contains both phrases. Any other SqlException gets the generic database
                    // message below.
                    StatusMessage = "Hata: Kullanıcı tablosu bulunamadı. Lütfen uygulama kurulumunu tamamlayın.";
                    BilgiMesajWindow.Goster("Tablo Hatası", 
                        "Kullanıcı tablosu (IXVONOR_KULLANICILAR) bulunamadı.\n\nLütfen uygulama kurulumunu tamamlayın veya veritabanı bağlantısını kontrol edin.", 
                        BilgiMesajWindow.BilgiTipi.Uyari);
                }
                else
                {
                    StatusMessage = $"Veritabanı hatası: {sqlEx.Message}";
                    BilgiMesajWindow.Goster("Hata", "Veritabanı hatası:\n\n" + sqlEx.Message, 
                        BilgiMesajWindow.BilgiTipi.Uyari);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Kullanıcı listesi yüklenirken hata: {ex.Message}";
                BilgiMesajWindow.Goster("Hata", "Hata oluştu:\n\n" + ex.Message, 
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        #endregion
        
        #region Yardımcı Metodlar

        /// <summary>
        /// Bağlantı stringini oluşturur
        /// </summary>
        public string BuildConnectionString()
        {
            // IntegratedSecurity is on exactly when UserId is null or empty. For example, an empty
            // UserId gives a Windows-authenticated string, while a non-empty one gives a SQL login
            // that uses the Password field.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ServerIp ?? string.Empty,
                InitialCatalog = DatabaseName ?? string.Empty,
                UserID = UserId ?? string.Empty,
                Password = Password ?? string.Empty,
                // SQL kullanıcısı yoksa Windows oturumu (App.config'teki Integrated Security) kullanılır
                IntegratedSecurity = string.IsNullOrEmpty(UserId)
            };
            // The constructor, LoginAsync and KullaniciSec each call this, so each gets a string
            // built from the fields at that moment.
            return builder.ConnectionString;
        }

        private void SaveSetting(System.Configuration.Configuration config, string key, string value)
        {
            // The key is added when absent and updated otherwise. Nothing reaches disk until the
            // caller calls Save on the same config object.
            if (config.AppSettings.Settings[key] == null)
                config.AppSettings.Settings.Add(key, value);
            else
                config.AppSettings.Settings[key].Value = value;
        }

        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name when none is passed, though every setter here passes
        /// nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Firma bilgisi modeli
        /// </summary>
        public class FirmaBilgisi
        {
            /// <summary>
            /// FirmaId holds the LOGICALREF of the IXVONOR_ENTEGRASYON row, or 0 for the default
            /// entry, and FirmaNo holds FIRMAID. The session stores them as SeciliFirmaLogicalRef
            /// and SeciliFirmaNo.
            /// </summary>
            public int FirmaId { get; set; }
            public int FirmaNo { get; set; }
            public string DonemNo { get; set; }
            /// <summary>
            /// This text is built once, when the list is loaded, from FirmaNo and DonemNo; changing
            /// either afterwards does not update it.
            /// </summary>
            public string DisplayText { get; set; }
        }
    }
}
