/*
 * Checks a server manifest for a newer application version and, when one exists, downloads the
 * release ZIP, verifies it and hands it to a separate updater executable. YeniSurumBulAsync reads
 * the manifest, compares its version with the running assembly's, and returns a YeniSurumBilgisi
 * or null. The caller then passes that object to IndirVeGuncelleyiciyiBaslatAsync. That method
 * shows a progress window built by IlerlemePenceresi, streams the ZIP to a temp folder, checks an
 * optional SHA-256, extracts the updater and starts it with this process's ID. A failure in either
 * step is logged and returned as null or false so start-up can go on.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IXVONOR.WPF.Views;
using Newtonsoft.Json.Linq;

namespace IXVONOR.WPF.Services
{
    /// <summary>Sunucudaki yayın manifesti (surum.json) içeriği.</summary>
    public class YeniSurumBilgisi
    {
        /// <summary>
        /// Parsed from the manifest's 'surum' text and compared against YerelSurum.
        /// </summary>
        public Version Surum { get; set; }
        /// <summary>
        /// Always absolute once YeniSurumBulAsync has filled it, because relative names are joined
        /// to the manifest's folder.
        /// </summary>
        public string ZipUrl { get; set; }
        /// <summary>
        /// Hex digest expected for the ZIP; null or blank skips the integrity check.
        /// </summary>
        public string Sha256 { get; set; }
        /// <summary>
        /// Optional notes, shown in the progress window only when not blank.
        /// </summary>
        public string Notlar { get; set; }
    }

    /// <summary>
    /// Uygulama Güncelleme v2 — güncellemeleri sunucu üzerinden OTOMATİK KURAR.
    /// Açılışta surum.json okunur; yerel sürümden yeniyse "IXVONOR güncelleniyor" ilerleme
    /// penceresiyle ZIP indirilir, güncelleyiciye aktarılır (IXVONOR.Guncelleyici.exe — detay orada).
    /// Sunucu okunamazsa / internet yoksa / indirme hatası olursa normal açılışa devam edilir.
    /// </summary>
    public static class GuncellemeServisi
    {
        // Varsayılan yayın adresi.
        // App.config "GuncellemeUrl" ile override edilebilir; manifest + zip aynı dizinde olmalı.
        private const string VarsayilanSurumJsonUrl = "https://guncelleme.example/Downloads/Uretim/surum.json";
        /// <summary>
        /// Used both as the entry name looked up at the ZIP root and as the file name it is
        /// extracted to.
        /// </summary>
        private const string GuncelleyiciAdi = "IXVONOR.Guncelleyici.exe";
        /// <summary>
        /// Passed to the updater as its fourth argument.
        /// </summary>
        private const string AnaExeAdi = "IXVONOR.WPF.exe";

        /// <summary>
        /// Read on every access; without a GuncellemeUrl setting the default manifest address is
        /// used, and relative ZIP names resolve against whichever address is in effect.
        /// </summary>
        private static string SurumJsonUrl =>
            ConfigurationManager.AppSettings["GuncellemeUrl"] ?? VarsayilanSurumJsonUrl;

        public static Version YerelSurum => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Sunucudaki surum.json ile yerel sürümü karşılaştır. Daha yeni yoksa <c>null</c>.
        /// Çevrimdışı / hata: sessizce <c>null</c> (normal açılış sürer).
        /// </summary>
        public static async Task<YeniSurumBilgisi> YeniSurumBulAsync()
        {
            if (YerelSurum <= new Version(1, 0, 0, 0)) return null; // geliştirme ortamı
            try
            {
                // Adds TLS 1.2 to the process-wide allowed protocols without removing any already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // A short timeout means an unreachable server delays start-up by only a few
                // seconds before the catch returns null.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    string icerik = await http.GetStringAsync(SurumJsonUrl).ConfigureAwait(false);
                    var j = JObject.Parse(icerik);
                    // A missing or malformed 'surum' field throws here and ends in the catch as
                    // "no update".
                    var sunucuSurumu = Version.Parse((string)j["surum"]);
                    if (sunucuSurumu <= YerelSurum) return null;

                    string zipUrl = (string)j["zip"];
                    // zip alanı tam URL ya da mevcut dizine göreli dosya adı olabilir.
                    string baz = SurumJsonUrl.Substring(0, SurumJsonUrl.LastIndexOf('/') + 1);
                    // If the manifest address ends in '.../dir/surum.json', the base keeps
                    // everything through the last slash, so a zip value 'pkg.zip' becomes
                    // '.../dir/pkg.zip'; an absolute zip value is kept as is.
                    return new YeniSurumBilgisi
                    {
                        Surum = sunucuSurumu,
                        ZipUrl = Uri.IsWellFormedUriString(zipUrl, UriKind.Absolute) ? zipUrl : baz + zipUrl,
                        Sha256 = (string)j["sha256"],
                        Notlar = (string)j["notlar"]
                    };
                }
            }
            catch (Exception ex)
            {
                // Logged only as information; the caller simply continues start-up without
                // updating.
                ErrorLogger.Info("Güncelleme kontrolü yapılamadı (çevrimdışı olabilir): " + ex.Message, "Guncelleme");
                return null;
            }
        }

        /// <summary>
        /// Yeni sürümü indirip güncelleyiciyi başlat. Başarıda <c>true</c> — bu durumda
        /// çağıran MUTLAKA uygulamayı kapatmalı (güncelleyici tam bu anı bekliyor).
        /// Hata/iptal: ilerleme penceresi kapatılır, <c>false</c> (normal açılışa devam).
        /// </summary>
        public static async Task<bool> IndirVeGuncelleyiciyiBaslatAsync(YeniSurumBilgisi yeni)
        {
            // The returned controls are updated from the download loop below. The awaits here do
            // not use ConfigureAwait(false), so when called from the UI thread the continuations
            // return to it and can touch these controls.
            var pencere = IlerlemePenceresi(yeni, out var cubuk, out var durum);
            pencere.Show();
            try
            {
                // A fixed temp folder reused across runs; the ZIP name carries the version, e.g.
                // IXVONOR_2.1.1.0.zip.
                string klasor = Path.Combine(Path.GetTempPath(), "IXVONOR_Guncelleme");
                Directory.CreateDirectory(klasor);
                string zipYolu = Path.Combine(klasor, $"IXVONOR_{yeni.Surum}.zip");

                // 1) ZIP indir — akış + ilerleme çubuğu
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // in chunks instead of being buffered whole.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (var yanit = await http.GetAsync(yeni.ZipUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws and is handled by the catch like any other
                    // download failure.
                    yanit.EnsureSuccessStatusCode();
                    // Without a Content-Length header toplam stays 0, and the bar and status text
                    // are not updated during the download.
                    long toplam = yanit.Content.Headers.ContentLength ?? 0;
                    using (var kaynak = await yanit.Content.ReadAsStreamAsync())
                    using (var dosya = File.Create(zipYolu))
                    {
                        // 81,920-byte chunks are written to disk as they arrive.
                        var tampon = new byte[81920];
                        long inen = 0;
                        int okunan;
                        while ((okunan = await kaynak.ReadAsync(tampon, 0, tampon.Length)) > 0)
                        {
                            await dosya.WriteAsync(tampon, 0, okunan);
                            inen += okunan;
                            if (toplam > 0)
                            {
                                // Multiplying before dividing keeps integer precision: 5,242,880
                                // of 20,971,520 bytes gives 25, and the whole-megabyte text shows
                                // '(5 / 20 MB)'.
                                int yuzde = (int)(inen * 100 / toplam);
                                cubuk.Value = yuzde;
                                durum.Text = $"İndiriliyor... %{yuzde} ({inen / 1048576} / {toplam / 1048576} MB)";
                            }
                        }
                    }
                }

                // 2) Bütünlük — sha256 varsa doğrula (TLS zaten güvenli, bu yedek)
                if (!string.IsNullOrWhiteSpace(yeni.Sha256))
                {
                    durum.Text = "Dosya doğrulanıyor...";
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var dosya = File.OpenRead(zipYolu))
                    {
                        // The digest is rendered as uppercase hex with the dashes removed and
                        // compared case-insensitively, so a lowercase manifest value still
                        // matches.
                        string hash = BitConverter.ToString(sha.ComputeHash(dosya)).Replace("-", "");
                        // On a mismatch the method throws, so the package is never extracted and
                        // the updater is not started.
                        if (!string.Equals(hash, yeni.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("İndirilen dosyanın SHA-256 özeti uyuşmuyor (bozuk indirme?).");
                    }
                }

                // 3) Güncelleyiciyi (tek başına .exe) ZIP'ten çıkar → güncelleyici.
                // ZIP'te yoksa paket bozuk/eski: sert hata.
                durum.Text = "Güncelleyici hazırlanıyor...";
                string guncelleyiciYolu = Path.Combine(klasor, GuncelleyiciAdi);
                using (var zip = ZipFile.OpenRead(zipYolu))
                {
                    // The updater must sit at the ZIP root under exactly this name; otherwise the
                    // whole update is abandoned through the catch.
                    var giris = zip.GetEntry(GuncelleyiciAdi)
                                ?? throw new InvalidOperationException(
                                    "Pakette IXVONOR.Guncelleyici.exe yok (yayın script'iyle üretilmemiş).");
                    // Overwrites any updater left in the same folder by an earlier attempt.
                    giris.ExtractToFile(guncelleyiciYolu, true);
                }

                // 4) Güncelleyiciyi başlat: bizim PID + ZIP + kurulum dizini + ana exe adı.
                // WorkingDirectory = geçici klasör (kurulum dizinini kilitlememek için).
                string kurulumDizini = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                int bizimPid = Process.GetCurrentProcess().Id;
                // Arguments are PID, ZIP path, install folder and main exe name, with the paths
                // quoted for spaces. The install folder had its trailing backslash trimmed,
                // because a backslash right before a closing quote is read as an escaped quote by
                // the usual Windows argument parsing.
                var psi = new ProcessStartInfo(guncelleyiciYolu,
                    $"{bizimPid} \"{zipYolu}\" \"{kurulumDizini}\" \"{AnaExeAdi}\"")
                {
                    WorkingDirectory = klasor
                };
                // Start does not wait for the updater; the true result tells the caller to exit so
                // the updater can proceed.
                Process.Start(psi);

                ErrorLogger.Info($"Güncelleme başlatıldı: {YerelSurum} → {yeni.Surum}", "Guncelleme");
                pencere.Close();
                return true; // çağıran uygulamayı kapatacak
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Güncelleme indirilemedi; normal açılışa devam ediliyor.", ex, "Guncelleme");
                // Shows the error to the user before returning false, so the failure is visible as
                // well as logged.
                BilgiMesajWindow.Goster("Güncelleme Ertelendi",
                    "Yeni sürüm indirilemedi (bir sonraki açılışta yeniden denenecek):\n\n" + ex.Message,
                    BilgiMesajWindow.BilgiTipi.Uyari);
                // The window is hidden on failure, and the caller continues with normal start-up.
                pencere.Hide();
                return false;
            }
        }

        /// <summary>Modal olmayan küçük ilerleme penceresi.</summary>
        private static Window IlerlemePenceresi(YeniSurumBilgisi yeni, out ProgressBar cubuk, out TextBlock durum)
        {
            // The 0–100 range matches the integer percent computed in the download loop.
            cubuk = new ProgressBar { Height = 18, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 10, 0, 6) };
            durum = new TextBlock { Text = "İndiriliyor...", FontSize = 12 };
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock
            {
                Text = $"IXVONOR güncelleniyor  ({YerelSurum} → {yeni.Surum})",
                FontSize = 15,
                FontWeight = FontWeights.Bold
            });
            // Notes are added only when present, between the title and the progress bar.
            if (!string.IsNullOrWhiteSpace(yeni.Notlar))
                panel.Children.Add(new TextBlock
                {
                    Text = yeni.Notlar,
                    FontSize = 11,
                    Foreground = Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            panel.Children.Add(cubuk);
            panel.Children.Add(durum);
            // A topmost tool window that cannot be resized and sizes its height to the content, so
            // it stays in view during the download.
            return new Window
            {
                Title = "IXVONOR Güncelleme",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                Content = panel
            };
        }
    }
}
