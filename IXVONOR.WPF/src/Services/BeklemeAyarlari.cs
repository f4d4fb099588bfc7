/*
 * Loads three wait durations, in seconds, from a database parameter table into static properties,
 * and on request shows a modal waiting window for a given duration. The properties hold 0 until
 * Yukle succeeds, and they stay 0 after any failure. Goster treats 0 or less as no wait.
 */
using System.Linq;
using System.Windows;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// Giriş, ekran ve rapor yüklemelerindeki bekleme sürelerini (saniye)
    /// IXVONOR_SISTEMPARAMETRELERI'nden okur ve bekleme penceresini gösterir.
    /// </summary>
    public static class BeklemeAyarlari
    {
        public static int GirisSn { get; private set; }
        public static int EkranSn { get; private set; }
        public static int RaporSn { get; private set; }

        public static void Yukle(string connectionString)
        {
            // Reset first, so a missing key, an empty connection string or a failed query all
            // leave that wait at 0.
            GirisSn = EkranSn = RaporSn = 0;
            if (string.IsNullOrWhiteSpace(connectionString)) return;
            try
            {
                using (var cn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    cn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT ANAHTAR, DEGER FROM IXVONOR_SISTEMPARAMETRELERI WHERE ANAHTAR IN ('GIRIS_YUKLEME_SN','EKRAN_YUKLEME_SN','RAPOR_YUKLEME_SN')", cn))
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            var anahtar = dr["ANAHTAR"]?.ToString();
                            // A non-numeric or NULL DEGER leaves sn at 0 after the failed
                            // TryParse. Negatives are clamped, so each property ends up 0 or more.
                            int.TryParse(dr["DEGER"]?.ToString(), out var sn);
                            if (sn < 0) sn = 0;
                            if (anahtar == "GIRIS_YUKLEME_SN") GirisSn = sn;
                            else if (anahtar == "EKRAN_YUKLEME_SN") EkranSn = sn;
                            else if (anahtar == "RAPOR_YUKLEME_SN") RaporSn = sn;
                        }
                    }
                }
            }
            catch { /* parametre okunamazsa bekleme yok */ }
        }

        public static void Goster(int saniye, Window sahip = null)
        {
            if (saniye <= 0) return;
            try
            {
                var w = new YuklemeBeklemeWindow(saniye);
                var s = sahip ?? AktifPencere();
                // The ReferenceEquals check keeps the new window from being set as its own owner
                // if it is already the active window.
                if (s != null && !ReferenceEquals(s, w)) w.Owner = s;
                w.ShowDialog();
            }
            catch { }
        }

        private static Window AktifPencere()
        {
            var app = Application.Current;
            if (app == null) return null;
            // Prefers the window that currently has focus and falls back to the main window;
            // returns null when no Application is running.
            return app.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? app.MainWindow;
        }
    }
}
