/*
 * Checks a remote JSON manifest for a newer build and downloads its zip package with a progress
 * window. It then optionally verifies the package's SHA-256, extracts an updater executable from
 * it and launches that with the current process id. YeniSurumBulAsync produces the
 * YeniSurumBilgisi that IndirVeGuncelleyiciyiBaslatAsync consumes. Both methods log and absorb
 * their own failures, reporting them as null or false. The manifest address comes from the
 * GuncellemeUrl app setting when present, otherwise from a built-in constant. The download and the
 * extracted updater go to an IXVONOR_Guncelleme folder under the temp path.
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
using Newtonsoft.Json.Linq;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// Values read from the manifest. ZipUrl is absolute after YeniSurumBulAsync resolves relative
    /// names, and an empty Sha256 or Notlar skips the hash check or the notes line.
    /// </summary>
    public class YeniSurumBilgisi
    {
        public Version Surum { get; set; }
        public string ZipUrl { get; set; }
        public string Sha256 { get; set; }
        public string Notlar { get; set; }
    }

    /// <summary>
    /// Açılışta surum.json ile en yeni sürümü kontrol eder, zip'i ilerleme
    /// ekranıyla indirir, SHA-256 ile doğrular ve IXVONOR.Guncelleyici.exe'yi başlatır.
    /// Adres App.config'teki "GuncellemeUrl" anahtarından okunur; yoksa varsayılan adres kullanılır.
    /// </summary>
    public static class GuncellemeServisi
    {
        private const string VarsayilanSurumJsonUrl = "https://updates.example/Downloads/Uretim/surum.json";
        private const string GuncelleyiciAdi = "IXVONOR.Guncelleyici.exe";
        private const string AnaExeAdi = "IXVONOR.WPF.exe";

        private static string SurumJsonUrl
        {
            get
            {
                // Only a missing key falls back to the constant; a present but empty setting is
                // returned as is.
                return ConfigurationManager.AppSettings["GuncellemeUrl"] ?? VarsayilanSurumJsonUrl;
            }
        }

        /// <summary>Çalışan sürüm (AssemblyVersion).</summary>
        public static Version YerelSurum
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Daha yeni bir sürüm varsa bilgisini döner, yoksa/uygun değilse null.
        /// Asla exception fırlatmaz (timeout 5 sn).
        /// </summary>
        public static async Task<YeniSurumBilgisi> YeniSurumBulAsync()
        {
            if (YerelSurum <= new Version(1, 0, 0, 0))
                return null;

            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    var json = await http.GetStringAsync(SurumJsonUrl).ConfigureAwait(false);
                    var obj = JObject.Parse(json);
                    // A missing or malformed surum field throws, which lands in the catch below
                    // and yields null, the same as an offline check.
                    var surum = Version.Parse((string)obj["surum"]);
                    if (surum <= YerelSurum)
                        return null;

                    var zip = (string)obj["zip"];
                    // A relative zip name resolves against the manifest's folder: a manifest
                    // address ending in /x/surum.json and a zip value of p.zip give the same
                    // address ending in /x/p.zip.
                    var taban = SurumJsonUrl.Substring(0, SurumJsonUrl.LastIndexOf('/') + 1);
                    return new YeniSurumBilgisi
                    {
                        Surum = surum,
                        ZipUrl = Uri.IsWellFormedUriString(zip, UriKind.Absolute) ? zip : taban + zip,
                        Sha256 = (string)obj["sha256"],
                        Notlar = (string)obj["notlar"]
                    };
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Info("Güncelleme kontrolü yapılamadı (çevrimdışı olabilir): " + ex.Message, "Guncelleme");
                return null;
            }
        }

        /// <summary>
        /// Zip'i indirir, doğrular, güncelleyiciyi çıkarıp başlatır.
        /// false dönerse uygulama normal açılışa devam eder.
        /// </summary>
        public static async Task<bool> IndirVeGuncelleyiciyiBaslatAsync(YeniSurumBilgisi yeni)
        {
            ProgressBar cubuk;
            TextBlock durum;
            var pencere = IlerlemePenceresi(yeni, out cubuk, out durum);
            pencere.Show();

            try
            {
                var klasor = Path.Combine(Path.GetTempPath(), "IXVONOR_Guncelleme");
                Directory.CreateDirectory(klasor);
                var zipYolu = Path.Combine(klasor, $"IXVONOR_{yeni.Surum}.zip");

                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // ResponseHeadersRead lets the body be streamed in chunks instead of being
                // buffered whole, which is what allows the progress updates below.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (var yanit = await http.GetAsync(yeni.ZipUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    yanit.EnsureSuccessStatusCode();
                    // Without a Content-Length header, total is 0 and the bar and text are never
                    // updated, though the download still completes.
                    var toplam = yanit.Content.Headers.ContentLength ?? 0L;
                    using (var kaynak = await yanit.Content.ReadAsStreamAsync())
                    using (var dosya = File.Create(zipYolu))
                    {
                        var tampon = new byte[81920];
                        long inen = 0;
                        int okunan;
                        // These awaits keep the captured context, unlike the ConfigureAwait(false)
                        // in YeniSurumBulAsync. When started on the UI thread, the progress
                        // controls are therefore updated on that thread.
                        while ((okunan = await kaynak.ReadAsync(tampon, 0, tampon.Length)) > 0)
                        {
                            await dosya.WriteAsync(tampon, 0, okunan);
                            inen += okunan;
                            if (toplam > 0)
                            {
                                // For example, 5,242,880 of 20,971,520 bytes gives 25, shown as
                                // '%25 (5 / 20 MB)'. The MB values use integer division, so they
                                // round down.
                                var yuzde = (int)(inen * 100 / toplam);
                                cubuk.Value = yuzde;
                                durum.Text = $"İndiriliyor... %{yuzde} ({inen / 1048576} / {toplam / 1048576} MB)";
                            }
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(yeni.Sha256))
                {
                    durum.Text = "Dosya doğrulanıyor...";
                    using (var sha = SHA256.Create())
                    using (var akim = File.OpenRead(zipYolu))
                    {
                        // BitConverter gives uppercase hex pairs joined by dashes. Stripping the
                        // dashes and comparing case-insensitively lets the manifest use either
                        // case.
                        var ozet = BitConverter.ToString(sha.ComputeHash(akim)).Replace("-", "");
                        if (!string.Equals(ozet, yeni.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("İndirilen dosyanın SHA-256 özeti uyuşmuyor (bozuk indirme?).");
                    }
                }

                durum.Text = "Güncelleyici hazırlanıyor...";
                var guncelleyiciYolu = Path.Combine(klasor, GuncelleyiciAdi);
                using (var zip = ZipFile.OpenRead(zipYolu))
                {
                    // The zip must hold an entry named exactly like the updater; otherwise the
                    // update is abandoned through the catch.
                    var giris = zip.GetEntry(GuncelleyiciAdi)
                        ?? throw new InvalidOperationException("Pakette IXVONOR.Guncelleyici.exe yok (yayın script'iyle üretilmemiş).");
                    giris.ExtractToFile(guncelleyiciYolu, overwrite: true);
                }

                // The trailing backslash is trimmed because, inside a quoted command-line
                // argument, a backslash before the closing quote would escape it.
                var hedef = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                // Arguments in order: current process id, zip path, target folder and main exe
                // name.
                var args = string.Format("{0} \"{1}\" \"{2}\" \"{3}\"",
                    Process.GetCurrentProcess().Id, zipYolu, hedef, AnaExeAdi);

                Process.Start(new ProcessStartInfo(guncelleyiciYolu, args)
                {
                    WorkingDirectory = klasor
                });

                ErrorLogger.Info($"Güncelleme başlatıldı: {YerelSurum} → {yeni.Surum}", "Guncelleme");
                // What happens to the running application after true is returned is left to the
                // caller.
                pencere.Close();
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Güncelleme indirilemedi; normal açılışa devam ediliyor.", ex, "Guncelleme");
                BilgiMesajWindow.Goster(
                    "Güncelleme Ertelendi",
                    "Yeni sürüm indirilemedi (bir sonraki açılışta yeniden denenecek):\n\n" + ex.Message,
                    BilgiMesajWindow.BilgiTipi.Uyari);
                // On failure the window is hidden rather than closed, after the warning has been
                // shown.
                pencere.Hide();
                return false;
            }
        }

        /// <summary>
        /// Builds the progress window in code and hands back the bar (0 to 100) and the status text
        /// so the download loop can update them.
        /// </summary>
        private static Window IlerlemePenceresi(YeniSurumBilgisi yeni, out ProgressBar cubuk, out TextBlock durum)
        {
            cubuk = new ProgressBar { Height = 18, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 10, 0, 6) };
            durum = new TextBlock { Text = "İndiriliyor...", FontSize = 12 };

            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock
            {
                Text = $"IXVONOR güncelleniyor  ({YerelSurum} → {yeni.Surum})",
                FontSize = 15,
                FontWeight = FontWeights.Bold
            });
            if (!string.IsNullOrWhiteSpace(yeni.Notlar))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = yeni.Notlar,
                    FontSize = 11,
                    Foreground = Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            panel.Children.Add(cubuk);
            panel.Children.Add(durum);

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
