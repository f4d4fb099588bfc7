using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVONOR.WPF.Services;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// The updater runs as its own process (under Mono here) on a zip that the test builds.
    /// The exe it restarts is given as /bin/true so that the restart succeeds without a program.
    /// </summary>
    public class GuncelleyiciTests : IDisposable
    {
        private readonly string _kok = Path.Combine(Path.GetTempPath(), "ixv-upd-" + Guid.NewGuid().ToString("N"));
        private readonly string _hedef;

        public GuncelleyiciTests()
        {
            _hedef = Path.Combine(_kok, "app");
            Directory.CreateDirectory(_hedef);
        }

        public void Dispose() => Directory.Delete(_kok, true);

        private string Zip(params (string ad, string icerik)[] girisler)
        {
            var yol = Path.Combine(_kok, "paket.zip");
            using (var arsiv = ZipFile.Open(yol, ZipArchiveMode.Create))
                foreach (var g in girisler)
                    using (var w = new StreamWriter(arsiv.CreateEntry(g.ad).Open()))
                        w.Write(g.icerik);
            return yol;
        }

        private string Calistir(string zip)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IXVONOR.Guncelleyici.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe)
            {
                Arguments = (mono ? "\"" + exe + "\" " : "") + $"999999 \"{zip}\" \"{_hedef}\" /bin/true",
                UseShellExecute = false
            };
            psi.EnvironmentVariables.Remove("DISPLAY");
            // The updater builds its paths with backslashes, as on Windows.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var log = Path.Combine(_hedef, "guncelleme.log");
            using (var p = Process.Start(psi))
            {
                // On an error the updater shows a message box; without a display it ends or hangs
                // there, so the test waits for the log to tell the outcome.
                for (int i = 0; i < 900 && !p.HasExited; i++)
                {
                    if (File.Exists(log) && File.ReadAllText(log).Contains("HATA")) break;
                    Thread.Sleep(100);
                }
                if (!p.HasExited) p.Kill();
            }
            return File.ReadAllText(log);
        }

        [Fact]
        public void Guncelleme_DosyalariYazar_ConfigIniKorunur()
        {
            File.WriteAllText(Path.Combine(_hedef, "config.ini"), "KIOSKNO:7");
            var log = Calistir(Zip(("IXVONOR.WPF.exe", "yeni"), ("config.ini", "KIOSKNO:1"), ("IXVONOR.WPF.exe.config", "cfg")));

            Assert.Contains("Dosyalar güncellendi", log);
            Assert.Equal("yeni", File.ReadAllText(Path.Combine(_hedef, "IXVONOR.WPF.exe")));
            Assert.Equal("KIOSKNO:7", File.ReadAllText(Path.Combine(_hedef, "config.ini")));
            // A settings file that does not exist yet is written from the package.
            Assert.Equal("cfg", File.ReadAllText(Path.Combine(_hedef, "IXVONOR.WPF.exe.config")));
        }

        [Fact]
        public void HedefDisinaCikanGiris_GuncellemeyiDurdurur()
        {
            var log = Calistir(Zip(("../disari.txt", "x"), ("a.txt", "a")));

            Assert.Contains("HATA", log);
            Assert.False(File.Exists(Path.Combine(_kok, "disari.txt")));
            Assert.False(File.Exists(Path.Combine(_hedef, "a.txt")));
        }
    }

    /// <summary>
    /// The program's update check against a surum.json that the test serves on 127.0.0.1
    /// (the test's App.config points GuncellemeUrl there).
    /// </summary>
    public class GuncellemeServisiTests
    {
        [Fact]
        public async Task YeniSurumBul_YalnizDahaYeniSurumuDoner()
        {
            var surum = "";
            using (var dinleyici = new HttpListener())
            {
                dinleyici.Prefixes.Add("http://127.0.0.1:47391/guncelleme/");
                dinleyici.Start();
                _ = Task.Run(async () =>
                {
                    while (dinleyici.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = await dinleyici.GetContextAsync(); } catch { return; }
                        var govde = Encoding.UTF8.GetBytes("{\"surum\":\"" + surum + "\",\"zip\":\"IXVONOR.zip\",\"sha256\":\"ab\"}");
                        c.Response.OutputStream.Write(govde, 0, govde.Length);
                        c.Response.Close();
                    }
                });

                surum = "9.0.0.0";
                var yeni = await GuncellemeServisi.YeniSurumBulAsync();
                Assert.Equal(new Version(9, 0, 0, 0), yeni.Surum);
                Assert.Equal("http://127.0.0.1:47391/guncelleme/IXVONOR.zip", yeni.ZipUrl);

                surum = "1.0.0.0";
                Assert.Null(await GuncellemeServisi.YeniSurumBulAsync());
            }
        }
    }
}
