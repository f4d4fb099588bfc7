/*
 * Backs an administration screen for AI settings, plus a chat message item that can render as
 * text, a table or a bar chart. AiHubYonetimViewModel keeps one database context for its whole
 * lifetime. LoadAsync fills the model list, the global configuration, the list of database tables
 * and one permission entry per active user. The commands then change those in-memory objects and
 * write them back through the same context, inserting a row when no match is found and copying
 * fields onto it otherwise. Table and search-text setters rebuild the filtered lists straight
 * away, so the UI lists follow each edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.Services.AI;
using IXVONOR.Services.AI.Providers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// A single chat bubble. It is built either from a fresh local message or from a stored
    /// IxvonorAiMesaj. The text, table and chart visibilities are derived from SonucTipi and Rol.
    /// </summary>
    public class AiMesajUIItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Left at 0 by the (rol, metin) constructor; only the stored-message constructor copies a
        /// real key.
        /// </summary>
        public int LogicalRef { get; set; }
        public string Rol { get; set; }
        public string MetinIcerik { get; set; }
        public string ZamanLabel { get; set; }
        public bool SqlUretildiMi { get; set; }
        public string UretilenSql { get; set; }
        public string SonucTipi { get; set; }

        // Tablo/Grafik Veri Yapıları
        public DataTable TabloVerisi { get; set; }
        /// <summary>
        /// Created empty so chart bindings always have a collection. Only GrafikVerileriniDoldur
        /// fills it.
        /// </summary>
        public ObservableCollection<GrafikNoktasi> GrafikNoktalari { get; set; } = new ObservableCollection<GrafikNoktasi>();

        /// <summary>
        /// Any SonucTipi other than "metin", "hata", "tablo" or "grafik" (null included) collapses
        /// all three views. These properties raise no change notification, so SonucTipi must be
        /// final before the item is bound.
        /// </summary>
        public Visibility MetinVis => (SonucTipi == "metin" || SonucTipi == "hata") ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TabloVis => SonucTipi == "tablo" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility GrafikVis => SonucTipi == "grafik" ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Only the exact role "user" goes right with the user colours. Every other role, such as
        /// an assistant reply, takes the left-side colours.
        /// </summary>
        public HorizontalAlignment Hizalama => Rol == "user" ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        public string ArkaPlan => Rol == "user" ? "#89B4FA" : "#1E1E2E";
        public string YaziRengi => Rol == "user" ? "#11111B" : "#CDD6F4";

        /// <summary>
        /// Used for messages created on the client, which start as plain text stamped with the
        /// current local time in HH:mm form.
        /// </summary>
        public AiMesajUIItem(string rol, string metin)
        {
            Rol = rol;
            MetinIcerik = metin;
            ZamanLabel = DateTime.Now.ToString("HH:mm");
            SonucTipi = "metin";
        }

        /// <summary>
        /// Restores a stored message. VeriJson is parsed into TabloVerisi whenever it is present,
        /// but chart points are built only when SonucTipi is "grafik"; otherwise the table is kept
        /// and GrafikNoktalari stays empty.
        /// </summary>
        public AiMesajUIItem(IxvonorAiMesaj m)
        {
            LogicalRef = m.LogicalRef;
            Rol = m.Rol;
            MetinIcerik = m.MetinIcerik;
            ZamanLabel = m.MesajZamani.ToString("HH:mm");
            SqlUretildiMi = m.SqlUretildiMi;
            UretilenSql = m.UretilenSql;
            SonucTipi = m.SonucTipi;

            if (!string.IsNullOrEmpty(m.VeriJson))
            {
                TabloVerisi = JsonToDataTable(m.VeriJson);
                if (SonucTipi == "grafik")
                {
                    GrafikVerileriniDoldur();
                }
            }
        }

        /// <summary>
        /// Turns TabloVerisi into bars, taking column 0 as the label and column 1 as the value. Bar
        /// heights are scaled so the largest value is 120. It needs at least one row and two
        /// columns, otherwise it leaves the points untouched.
        /// </summary>
        public void GrafikVerileriniDoldur()
        {
            if (TabloVerisi == null || TabloVerisi.Rows.Count == 0 || TabloVerisi.Columns.Count < 2) return;

            try
            {
                // Clearing first makes a repeat call replace the bars instead of appending a
                // second set.
                GrafikNoktalari.Clear();
                double maxDeger = 1;
                
                // Birden fazla sayısal sütun varsa ilkini alıyoruz
                var sayisalDegerler = new List<double>();
                // This first pass only finds the scale. Cells that don't parse as double are left
                // out of the maximum.
                foreach (DataRow row in TabloVerisi.Rows)
                {
                    if (double.TryParse(row[1].ToString(), out double val))
                    {
                        sayisalDegerler.Add(val);
                    }
                }

                if (sayisalDegerler.Count > 0)
                {
                    maxDeger = sayisalDegerler.Max();
                    // With no parsable values, or a maximum of 0 or below, the divisor stays 1 so
                    // the division later never divides by zero.
                    if (maxDeger <= 0) maxDeger = 1;
                }

                foreach (DataRow row in TabloVerisi.Rows)
                {
                    string etiket = row[0].ToString();
                    // A failed parse leaves deger at 0, so blank or text cells still get a bar at
                    // the minimum height.
                    double.TryParse(row[1].ToString(), out double deger);

                    // Example: values 120, 60 and 6 give a maximum of 120 and heights 120, 60 and
                    // 6. The 6 is then raised to 10, and negative values are raised to 10 as well.
                    double barHeight = (deger / maxDeger) * 120.0;
                    if (barHeight < 10) barHeight = 10; // Hiç sıfır göründürme

                    GrafikNoktalari.Add(new GrafikNoktasi
                    {
                        Etiket = etiket,
                        Deger = deger,
                        SutunYuksekligi = barHeight
                    });
                }
            }
            catch { /* Ignored */ }
        }

        /// <summary>
        /// A small hand-written reader for a flat JSON array of objects. Every column is created
        /// with the default DataColumn type, string, and every value is stored as trimmed text with
        /// its quotes removed.
        /// </summary>
        private DataTable JsonToDataTable(string json)
        {
            DataTable dt = new DataTable();
            try
            {
                // Input that is not wrapped in square brackets, or is empty, yields an empty table
                // with no columns.
                if (string.IsNullOrEmpty(json) || !json.StartsWith("[") || !json.EndsWith("]")) return dt;
                string cleaned = json.Substring(1, json.Length - 2).Trim();
                if (string.IsNullOrEmpty(cleaned)) return dt;

                // Example: [{"Ay":"Ocak","Tutar":"120"},{"Ay":"Mart","Tutar":"60"}] is split on
                // "}," into two object strings. Each is trimmed of braces and spaces and then
                // split on commas into key:value pairs.
                var rows = cleaned.Split(new[] { "}," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var rowStr in rows)
                {
                    var jsonProps = rowStr.Trim('{', '}', ' ').Split(',');
                    DataRow dr = dt.NewRow();
                    foreach (var prop in jsonProps)
                    {
                        // The split is limited to two parts, so a value that itself contains
                        // colons stays whole. A part with no colon at all is skipped.
                        var kv = prop.Split(new[] { ':' }, 2);
                        if (kv.Length >= 2)
                        {
                            string key = kv[0].Trim('"', ' ');
                            string val = kv[1].Trim('"', ' ');
                            // Columns are added in the order keys first appear. A row that lacks a
                            // key seen earlier keeps DBNull in that column.
                            if (!dt.Columns.Contains(key)) dt.Columns.Add(key);
                            dr[key] = val;
                        }
                    }
                    dt.Rows.Add(dr);
                }
            }
            catch { /* Ignored */ }
            // When parsing throws, the rows built so far are still returned, because the catch
            // block does nothing.
            return dt;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    /// <summary>
    /// One chart bar: the label, the raw value and the display height worked out by
    /// GrafikVerileriniDoldur.
    /// </summary>
    public class GrafikNoktasi
    {
        public string Etiket { get; set; }
        public double Deger { get; set; }
        public double SutunYuksekligi { get; set; }
    }

    public class AiHubYonetimViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared by every load and save in this view model. Entities read through it stay attached
        /// to it, and SaveChangesAsync writes whatever this context tracks.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly AiHubServisi _aiHubServisi;

        private IxvonorAiYapilandirma _yapilandirma;
        public IxvonorAiYapilandirma Yapilandirma
        {
            get => _yapilandirma;
            set { _yapilandirma = value; OnPropertyChanged(); }
        }

        private ObservableCollection<IxvonorAiModel> _modeller;
        public ObservableCollection<IxvonorAiModel> Modeller
        {
            get => _modeller;
            set { _modeller = value; OnPropertyChanged(); }
        }

        private IxvonorAiModel _seciliModel;
        /// <summary>
        /// Selecting a model decrypts its stored key into HamApiAnahtari for editing. Selecting
        /// null leaves the previous plain key in place.
        /// </summary>
        public IxvonorAiModel SeciliModel
        {
            get => _seciliModel;
            set
            {
                _seciliModel = value;
                OnPropertyChanged();
                if (_seciliModel != null)
                {
                    HamApiAnahtari = AiGuvenlikServisi.SifreCoz(_seciliModel.ApiAnahtarSifreli);
                }
            }
        }

        private string _hamApiAnahtari;
        /// <summary>
        /// The plain key shown in the editor. ModelKaydetAsync encrypts it back into the selected
        /// model, and ModelTestAsync sends it as is.
        /// </summary>
        public string HamApiAnahtari
        {
            get => _hamApiAnahtari;
            set { _hamApiAnahtari = value; OnPropertyChanged(); }
        }

        private ObservableCollection<KullaniciAiYetkiItem> _kullaniciYetkileri;
        public ObservableCollection<KullaniciAiYetkiItem> KullaniciYetkileri
        {
            get => _kullaniciYetkileri;
            set { _kullaniciYetkileri = value; OnPropertyChanged(); }
        }

        private KullaniciAiYetkiItem _seciliKullaniciYetki;
        public KullaniciAiYetkiItem SeciliKullaniciYetki
        {
            get => _seciliKullaniciYetki;
            // A change of user refreshes the allowed-table list straight away, so it always shows
            // the selected user's tables.
            set
            {
                _seciliKullaniciYetki = value;
                OnPropertyChanged();
                IzinliTabloAramaFiltrele();
            }
        }

        private ObservableCollection<string> _mevcutSistemTablolari;
        public ObservableCollection<string> MevcutSistemTablolari
        {
            get => _mevcutSistemTablolari;
            set { _mevcutSistemTablolari = value; OnPropertyChanged(); }
        }

        private string _tabloAramaMetni;
        public string TabloAramaMetni
        {
            get => _tabloAramaMetni;
            // Each keystroke refilters the list of all tables.
            set
            {
                _tabloAramaMetni = value;
                OnPropertyChanged();
                TabloAramaFiltrele();
            }
        }

        private string _izinliTabloAramaMetni;
        public string IzinliTabloAramaMetni
        {
            get => _izinliTabloAramaMetni;
            set
            {
                _izinliTabloAramaMetni = value;
                OnPropertyChanged();
                IzinliTabloAramaFiltrele();
            }
        }

        private ObservableCollection<string> _filtreliMevcutTablolar;
        public ObservableCollection<string> FiltreliMevcutTablolar
        {
            get => _filtreliMevcutTablolar;
            set { _filtreliMevcutTablolar = value; OnPropertyChanged(); }
        }

        private ObservableCollection<string> _filtreliIzinliTablolar;
        public ObservableCollection<string> FiltreliIzinliTablolar
        {
            get => _filtreliIzinliTablolar;
            set { _filtreliIzinliTablolar = value; OnPropertyChanged(); }
        }

        public ICommand YapilandirmaKaydetCommand { get; }
        public ICommand ModelEkleCommand { get; }
        public ICommand ModelKaydetCommand { get; }
        public ICommand ModelTestCommand { get; }
        public ICommand KullaniciYetkiKaydetCommand { get; }
        public ICommand TabloEkleCommand { get; }
        public ICommand TabloCikarCommand { get; }

        /// <summary>
        /// The connection string is chosen in order: the session value, then the
        /// "IxvonorConnection" config entry, then a built-in local default. The first non-empty one
        /// wins.
        /// </summary>
        public AiHubYonetimViewModel()
        {
            string connStr = CurrentUserSession.ConnectionString;
            if (string.IsNullOrEmpty(connStr))
                connStr = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"]?.ConnectionString;
            if (string.IsNullOrEmpty(connStr))
                connStr = @"Server=.;Database=V5_FENLETEC_IXVONOR;Trusted_Connection=True;";

            _context = new IXVONOR.Data.Context.IxvonorDbContext(connStr);
            _aiHubServisi = new AiHubServisi(_context);

            // The async commands pass a name to SafeExecuteAsync along with the work. Adding and
            // removing tables runs synchronously, with the table name as the command parameter.
            YapilandirmaKaydetCommand = new RelayCommand(async () => await SafeExecuteAsync(YapilandirmaKaydetAsync, "YapilandirmaKaydet"));
            ModelEkleCommand = new RelayCommand(ModelEkle);
            ModelKaydetCommand = new RelayCommand(async () => await SafeExecuteAsync(ModelKaydetAsync, "ModelKaydet"));
            ModelTestCommand = new RelayCommand(async () => await SafeExecuteAsync(ModelTestAsync, "ModelTest"));
            KullaniciYetkiKaydetCommand = new RelayCommand(async () => await SafeExecuteAsync(KullaniciYetkiKaydetAsync, "KullaniciYetkiKaydet"));
            TabloEkleCommand = new RelayCommand<string>(TabloEkle);
            TabloCikarCommand = new RelayCommand<string>(TabloCikar);

            // The collections are created once here and later only cleared and refilled. The
            // filter methods and the list bindings therefore always work on the same instances.
            Modeller = new ObservableCollection<IxvonorAiModel>();
            KullaniciYetkileri = new ObservableCollection<KullaniciAiYetkiItem>();
            MevcutSistemTablolari = new ObservableCollection<string>();
            FiltreliMevcutTablolar = new ObservableCollection<string>();
            FiltreliIzinliTablolar = new ObservableCollection<string>();
        }

        /// <summary>
        /// Load order matters. Models are loaded first, and selecting the first one decrypts its
        /// key. Then the configuration, then the tables, then the users, where selecting the first
        /// user fills the allowed-table list.
        /// </summary>
        public override async Task LoadAsync()
        {
            // 🛡️ Giriş 2: Yönetim Paneli erişim koruması
            AiGuvenlikServisi.MiroliaAdminGerekiryorsa();
            
            await SafeExecuteAsync(async () =>
            {
                // Modelleri getir
                var modeller = _context.AiModeller.OrderBy(m => m.Sira).ToList();
                Modeller.Clear();
                foreach (var m in modeller) Modeller.Add(m);
                // Assigning SeciliModel here runs its setter, so HamApiAnahtari is filled before
                // the screen shows.
                if (Modeller.Count > 0) SeciliModel = Modeller[0];

                // Global yapılandırmayı getir (AktifModelId kaybolmasını önlemek için aktifModelId'yi dışarıda tutarak mevcut yapılandırmaya set ediyoruz)
                var config = await _aiHubServisi.YapilandirmaGetirAsync();
                int? aktifModelId = config.AktifModelId;
                Yapilandirma = config;
                // The restore runs after the Yapilandirma assignment because that assignment
                // raises PropertyChanged first.
                Yapilandirma.AktifModelId = aktifModelId;

                // 🔹 Veritabanı tablo listesini doldur
                LoadSistemTablolari();

                // Kullanıcı yetkilerini getir
                var tumKullanicilar = _context.Kullanicilar.Where(u => u.Aktif).ToList();
                var tumYetkiler = _context.AiKullaniciYetkileri.ToList();

                KullaniciYetkileri.Clear();
                foreach (var u in tumKullanicilar)
                {
                    var y = tumYetkiler.FirstOrDefault(x => x.KullaniciId == u.LogicalRef);
                    if (y == null)
                    {
                        // A user without a stored permission row gets an unsaved default with no
                        // tables and a daily limit of 50. It reaches the database only if
                        // KullaniciYetkiKaydetAsync is run for that user.
                        y = new IxvonorAiKullaniciYetkisi
                        {
                            KullaniciId = u.LogicalRef,
                            VeriErisimTablolari = "[]",
                            GunlukMesajLimiti = 50
                        };
                    }
                    var yetkiItem = new KullaniciAiYetkiItem(u, y);
                    KullaniciYetkileri.Add(yetkiItem);
                }
                if (KullaniciYetkileri.Count > 0) SeciliKullaniciYetki = KullaniciYetkileri[0];
                StatusMessage = "AI Hub yönetim verileri yüklendi.";
            }, "LoadAsync");
        }

        /// <summary>
        /// Reads table and view names straight from INFORMATION_SCHEMA and then refreshes the
        /// filtered copy. On failure the full list stays empty and the error goes to StatusMessage.
        /// </summary>
        private void LoadSistemTablolari()
        {
            try
            {
                MevcutSistemTablolari.Clear();
                
                // Veritabanındaki IXVONOR_* ile başlayan ve LG_*, LV_* formatındaki tabloların listesi
                string tableQuery = @"
                    SELECT TABLE_NAME
                    FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_TYPE IN ('BASE TABLE', 'VIEW')
                      AND (TABLE_NAME LIKE 'IXVONOR_%' OR TABLE_NAME LIKE 'VIEW_IXVONOR_%' OR TABLE_NAME LIKE 'LG_%' OR TABLE_NAME LIKE 'LV_%')
                    ORDER BY TABLE_NAME";

                var tablolar = _context.Database.SqlQuery<string>(tableQuery).ToList();
                foreach (var t in tablolar)
                {
                    MevcutSistemTablolari.Add(t);
                }

                // Skipped when the query throws, in which case FiltreliMevcutTablolar keeps its
                // earlier contents.
                TabloAramaFiltrele();
            }
            catch (Exception ex)
            {
                StatusMessage = "Tablo listesi alınamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds FiltreliMevcutTablolar from MevcutSistemTablolari. A blank search shows
        /// everything; otherwise the match is a substring test on lowercased names, so "ai" matches
        /// a name containing "AI" anywhere.
        /// </summary>
        private void TabloAramaFiltrele()
        {
            FiltreliMevcutTablolar.Clear();
            if (string.IsNullOrWhiteSpace(TabloAramaMetni))
            {
                foreach (var t in MevcutSistemTablolari) FiltreliMevcutTablolar.Add(t);
                return;
            }

            string aranan = TabloAramaMetni.ToLower();
            foreach (var t in MevcutSistemTablolari)
            {
                if (t.ToLower().Contains(aranan))
                    FiltreliMevcutTablolar.Add(t);
            }
        }

        private void IzinliTabloAramaFiltrele()
        {
            // With no user selected it returns before clearing, so the list keeps the last user's
            // tables.
            if (SeciliKullaniciYetki == null) return;
            FiltreliIzinliTablolar.Clear();

            if (string.IsNullOrWhiteSpace(IzinliTabloAramaMetni))
            {
                // TabloListesi is the working list of the selected entry, and TabloEkle and
                // TabloCikar change it before calling this method.
                foreach (var t in SeciliKullaniciYetki.TabloListesi) FiltreliIzinliTablolar.Add(t);
                return;
            }

            string aranan = IzinliTabloAramaMetni.ToLower();
            foreach (var t in SeciliKullaniciYetki.TabloListesi)
            {
                if (t.ToLower().Contains(aranan))
                    FiltreliIzinliTablolar.Add(t);
            }
        }

        private async Task YapilandirmaKaydetAsync()
        {
            AiGuvenlikServisi.MiroliaAdminGerekiryorsa();
            
            // The configuration row is found by LogicalRef. Only the fields listed below are
            // copied onto it, and any other column keeps its stored value.
            var db = _context.AiYapilandirma.FirstOrDefault(y => y.LogicalRef == Yapilandirma.LogicalRef);
            if (db != null)
            {
                db.AiAktif = Yapilandirma.AiAktif;
                db.VoiceChatAktif = Yapilandirma.VoiceChatAktif;
                db.LogoVeritabaniErisimAktif = Yapilandirma.LogoVeritabaniErisimAktif;
                db.SistemPrompt = Yapilandirma.SistemPrompt;
                db.MaxTokenPerMesaj = Yapilandirma.MaxTokenPerMesaj;
                db.SicaklikParametresi = Yapilandirma.SicaklikParametresi;
                db.SohbetGecmisiSakla = Yapilandirma.SohbetGecmisiSakla;
                db.OllamaBaseUrl = Yapilandirma.OllamaBaseUrl;
                db.AktifModelId = Yapilandirma.AktifModelId;
                db.GuncellemeZamani = DateTime.Now;
            }
            else
            {
                // No matching row means the bound object itself is inserted and becomes tracked by
                // the context.
                Yapilandirma.KayitZamani = DateTime.Now;
                _context.AiYapilandirma.Add(Yapilandirma);
            }
            await _context.SaveChangesAsync();
            StatusMessage = "Global AI yapılandırması başarıyla kaydedildi.";
        }

        /// <summary>
        /// Adds a model only to the in-memory list with starter values. Nothing is stored until
        /// ModelKaydetAsync runs. Sira follows the current count, so a fourth model gets 4.
        /// </summary>
        private void ModelEkle()
        {
            var yeniModel = new IxvonorAiModel
            {
                Adi = "Yeni Model",
                Saglayici = "OpenAI",
                ModelKodu = "gpt-4o-mini",
                MaxToken = 4096,
                Aktif = true,
                Sira = Modeller.Count + 1,
                KayitZamani = DateTime.Now
            };
            Modeller.Add(yeniModel);
            SeciliModel = yeniModel;
            StatusMessage = "Yeni model eklendi, lütfen bilgileri doldurup kaydedin.";
        }

        private async Task ModelKaydetAsync()
        {
            AiGuvenlikServisi.MiroliaAdminGerekiryorsa();
            
            if (SeciliModel == null) return;
            // Name and model code are required. Other fields, the API URL included, may be empty.
            if (string.IsNullOrWhiteSpace(SeciliModel.Adi) || string.IsNullOrWhiteSpace(SeciliModel.ModelKodu))
            {
                StatusMessage = "Hata: Model adı ve kodu boş olamaz.";
                return;
            }

            // The plain key is encrypted before the lookup, so both the update and the insert
            // branches store the encrypted form.
            SeciliModel.ApiAnahtarSifreli = AiGuvenlikServisi.Sifrele(HamApiAnahtari);

            // A model created by ModelEkle has not been saved yet, so normally no row matches and
            // the insert branch adds it.
            var db = _context.AiModeller.FirstOrDefault(m => m.LogicalRef == SeciliModel.LogicalRef);
            if (db != null)
            {
                db.Adi = SeciliModel.Adi;
                db.Saglayici = SeciliModel.Saglayici;
                db.ApiUrl = SeciliModel.ApiUrl;
                db.ApiAnahtarSifreli = SeciliModel.ApiAnahtarSifreli;
                db.ModelKodu = SeciliModel.ModelKodu;
                db.MaxToken = SeciliModel.MaxToken;
                db.Aktif = SeciliModel.Aktif;
                db.Aciklama = SeciliModel.Aciklama;
                db.Sira = SeciliModel.Sira;
                db.GuncellemeZamani = DateTime.Now;
            }
            else
            {
                SeciliModel.KayitZamani = DateTime.Now;
                _context.AiModeller.Add(SeciliModel);
            }

            await _context.SaveChangesAsync();
            var modeller = _context.AiModeller.OrderBy(m => m.Sira).ToList();
            // The list is rebuilt from the database in Sira order. AktifModelId is captured before
            // the clear and written back after, for the same reason as in LoadAsync.
            var cachedAktifId = Yapilandirma?.AktifModelId;
            Modeller.Clear();
            foreach (var m in modeller) Modeller.Add(m);
            if (Yapilandirma != null) Yapilandirma.AktifModelId = cachedAktifId;
            StatusMessage = "Model başarıyla kaydedildi.";
        }

        /// <summary>
        /// Tests the values currently in the editor, including unsaved changes and the plain key,
        /// against a freshly created provider client. A 10-token limit keeps the test reply small.
        /// </summary>
        private async Task ModelTestAsync()
        {
            if (SeciliModel == null) return;
            StatusMessage = "Bağlantı test ediliyor...";

            var modelAyar = new AiModelAyar
            {
                Saglayici = SeciliModel.Saglayici,
                // Sohbetle aynı adres: Ollama modelinde boşsa genel Ollama adresi
                ApiUrl = string.IsNullOrWhiteSpace(SeciliModel.ApiUrl) && SeciliModel.Saglayici == "Ollama" ? Yapilandirma?.OllamaBaseUrl : SeciliModel.ApiUrl,
                ApiAnahtari = HamApiAnahtari,
                ModelKodu = SeciliModel.ModelKodu,
                MaxToken = 10,
                Sicaklik = 0.1
            };

            IAiChatServisi servis;
            // Provider names are matched exactly. Any other value, null included, falls to
            // OzelLlmServisi.
            switch (SeciliModel.Saglayici)
            {
                case "OpenAI": servis = new OpenAiServisi(); break;
                case "Claude": servis = new ClaudeServisi(); break;
                case "Gemini": servis = new GeminiServisi(); break;
                case "OpenRouter": servis = new OpenRouterServisi(); break;
                case "Grok": servis = new GrokServisi(); break;
                case "Ollama": servis = new OllamaServisi(); break;
                default: servis = new OzelLlmServisi(); break;
            }

            // Item1 reports success and Item2 carries the provider's message, and both outcomes
            // end up in StatusMessage.
            var test = await servis.BaglantiTestAsync(modelAyar);
            bool basarili = test.Item1;
            string mesaj = test.Item2;
            StatusMessage = basarili ? "Başarılı: " + mesaj : "Hata: " + mesaj;
        }

        private async Task KullaniciYetkiKaydetAsync()
        {
            AiGuvenlikServisi.MiroliaAdminGerekiryorsa();
            
            if (SeciliKullaniciYetki == null) return;
            var d = SeciliKullaniciYetki.Yetki;
            // Permission rows are matched by KullaniciId, not by their own key, so each user has
            // at most one row updated here.
            var db = _context.AiKullaniciYetkileri.FirstOrDefault(x => x.KullaniciId == d.KullaniciId);
            if (db != null)
            {
                db.AiChatYetkisi = d.AiChatYetkisi;
                db.VoiceChatYetkisi = d.VoiceChatYetkisi;
                db.RaporOlusturmaYetkisi = d.RaporOlusturmaYetkisi;
                db.LogoVeriSorgulama = d.LogoVeriSorgulama;
                // VeriErisimTablolari is the serialized form of TabloListesi. TabloEkle and
                // TabloCikar keep it in sync through GuncelleVeriErisimTablolari, so saving picks
                // up those edits.
                db.VeriErisimTablolari = d.VeriErisimTablolari;
                db.GunlukMesajLimiti = d.GunlukMesajLimiti;
                db.DevreDisi = d.DevreDisi;
                db.GuncellemeZamani = DateTime.Now;
            }
            else
            {
                // This branch inserts the default entry that LoadAsync built for a user who had no
                // row yet.
                d.KayitZamani = DateTime.Now;
                _context.AiKullaniciYetkileri.Add(d);
            }
            await _context.SaveChangesAsync();
            StatusMessage = SeciliKullaniciYetki.KullaniciAdi + " yetkileri başarıyla kaydedildi.";
        }

        /// <summary>
        /// Adds a table to the selected user's allowed list in memory only. A name already in the
        /// list is ignored, and the change is stored only by KullaniciYetkiKaydetCommand.
        /// </summary>
        private void TabloEkle(string tabloAdi)
        {
            if (string.IsNullOrEmpty(tabloAdi) || SeciliKullaniciYetki == null) return;
            if (!SeciliKullaniciYetki.TabloListesi.Contains(tabloAdi))
            {
                SeciliKullaniciYetki.TabloListesi.Add(tabloAdi);
                SeciliKullaniciYetki.GuncelleVeriErisimTablolari();
                IzinliTabloAramaFiltrele();
            }
        }

        /// <summary>
        /// The mirror of TabloEkle. A name not in the list is ignored, and otherwise the serialized
        /// field and the filtered list are refreshed in the same way.
        /// </summary>
        private void TabloCikar(string tabloAdi)
        {
            if (string.IsNullOrEmpty(tabloAdi) || SeciliKullaniciYetki == null) return;
            if (SeciliKullaniciYetki.TabloListesi.Contains(tabloAdi))
            {
                SeciliKullaniciYetki.TabloListesi.Remove(tabloAdi);
                SeciliKullaniciYetki.GuncelleVeriErisimTablolari();
                IzinliTabloAramaFiltrele();
            }
        }
    }
}
