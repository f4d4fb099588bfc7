/*
 * Updates an installed Windows application from a zip package passed on the command line, then
 * restarts it. Main parses the pid, zip path, target folder and exe name, then waits for or kills
 * the running process, extracts the package over the target folder and deletes the zip before
 * launching the new exe. Every step writes to a log file in the target folder through the shared
 * _logYolu path. Any exception ends in one error dialog and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

namespace IXVONOR.Guncelleyici
{
    /// <summary>
    /// Windows güncelleyicisi.
    /// Ana uygulamanın kapanmasını bekler, güncelleme paketini hedef klasöre açar
    /// ve uygulamayı yeniden başlatır.
    /// Argümanlar: pid, zip, hedef klasör, güncellenecek exe adı. config.ini korunur.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Stays null until Main has parsed its arguments, so Log calls made before that are
        /// silently dropped.
        /// </summary>
        static string _logYolu;

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 4)
                {
                    MessageBox.Show("Kullanım: IXVONOR.Guncelleyici.exe <pid> <zip> <hedef> <exe>",
                        "IXVONOR Güncelleyici", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }

                // A non-numeric pid throws here and is caught below, but nothing is logged because
                // the log path is not yet set.
                int pid = int.Parse(args[0]);
                string zipYolu = args[1];
                // Trailing backslashes are removed, so "C:\App\" becomes "C:\App" before paths are
                // combined.
                string hedefKls = args[2].TrimEnd('\\');
                string exeAdi = args[3];
                _logYolu = Path.Combine(hedefKls, "guncelleme.log");

                Log("Güncelleme başladı. pid=" + pid + ", zip=" + zipYolu);

                AnaUygulamayiBekle(pid);
                ZipiUygula(zipYolu, hedefKls, exeAdi);

                // A failure to delete the zip is ignored, so a leftover package does not stop the
                // restart.
                try { File.Delete(zipYolu); } catch { }

                string yeniExe = Path.Combine(hedefKls, exeAdi);
                Log("Dosyalar güncellendi; uygulama yeniden başlatılıyor: " + yeniExe);
                Process.Start(new ProcessStartInfo(yeniExe) { WorkingDirectory = hedefKls });

                return 0;
            }
            catch (Exception ex)
            {
                Log("HATA: " + ex);
                MessageBox.Show("Güncelleme tamamlanamadı:\n\n" + ex.Message +
                    "\n\nUygulamayı elle başlatabilirsiniz; sorun sürerse guncelleme.log dosyasını yöneticinize iletin.",
                    "IXVONOR Güncelleyici", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        static void AnaUygulamayiBekle(int pid)
        {
            try
            {
                // Throws ArgumentException when no process has this id, which is treated as the
                // application having already exited.
                Process p = Process.GetProcessById(pid);
                Log("Ana uygulamanın kapanması bekleniyor...");
                // Waits up to 60 s for a normal exit, then kills the process and allows another 10
                // s for it to end.
                if (!p.WaitForExit(60000))
                {
                    Log("60 sn'de kapanmadı; sonlandırılıyor.");
                    p.Kill();
                    p.WaitForExit(10000);
                }
            }
            catch (ArgumentException)
            {
                // Süreç zaten yok.
            }
            Thread.Sleep(750); // dosya kilitleri çözülsün diye kısa bekleme
        }

        // Kullanıcı bilgisi / ayarlarını ezmemek için bunlar SADECE yoksa yazılır.
        static void ZipiUygula(string zipYolu, string hedef, string exeAdi)
        {
            // Matched against the entry's full path, so only root-level entries are protected:
            // "config.ini" matches, but "sub/config.ini" does not.
            string[] korunanlar = { "config.ini", exeAdi + ".config" };

            string tabanKls = Path.GetFullPath(string.IsNullOrEmpty(hedef) ? "." : hedef);
            // The trailing separator keeps the prefix test exact: with base "C:\App\", a path such
            // as "C:\AppX\a.dll" is rejected.
            if (!tabanKls.EndsWith(Path.DirectorySeparatorChar.ToString()))
                tabanKls += Path.DirectorySeparatorChar;

            using (ZipArchive arsiv = ZipFile.OpenRead(zipYolu))
            {
                foreach (ZipArchiveEntry giris in arsiv.Entries)
                {
                    // Directory entries have an empty Name; their folders are created below when
                    // files are written.
                    if (string.IsNullOrEmpty(giris.Name)) continue; // dizin girdisi

                    string hedefDosya = Path.Combine(hedef, giris.FullName.Replace('/', '\\'));
                    // An entry resolving outside the base folder throws, which stops extraction
                    // and reaches Main's error handler.
                    if (!Path.GetFullPath(hedefDosya).StartsWith(tabanKls, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Paket girdisi hedef klasörün dışını gösteriyor: " + giris.FullName);

                    bool korunanMi = false;
                    foreach (string k in korunanlar)
                    {
                        // A protected file is skipped only if it already exists, so a fresh
                        // install still receives it.
                        if (string.Equals(giris.FullName, k, StringComparison.OrdinalIgnoreCase) && File.Exists(hedefDosya))
                        { korunanMi = true; break; }
                    }

                    if (korunanMi)
                    {
                        Log("Korundu: " + giris.FullName);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(hedefDosya));
                    DenemeliYaz(giris, hedefDosya);
                }
            }
        }

        // Kısa süreli dosya kilitlerini (gecikmeli program sonlanması) tolere et.
        static void DenemeliYaz(ZipArchiveEntry giris, string hedefDosya)
        {
            // With 12 attempts and 500 ms between them, a locked file is retried for about 5.5 s.
            // On the last attempt the filters are false, so the exception reaches Main.
            const int denemeSayisi = 12;
            for (int i = 1; i <= denemeSayisi; i++)
            {
                try
                {
                    giris.ExtractToFile(hedefDosya, true);
                    return;
                }
                catch (IOException) when (i < denemeSayisi)
                {
                    Thread.Sleep(500);
                }
                catch (UnauthorizedAccessException) when (i < denemeSayisi)
                {
                    Thread.Sleep(500);
                }
            }
        }

        static void Log(string mesaj)
        {
            try
            {
                // Errors while writing the log are swallowed, so logging can never abort the
                // update.
                if (_logYolu != null)
                    File.AppendAllText(_logYolu, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\r\n", DateTime.Now, mesaj));
            }
            catch { }
        }
    }
}
