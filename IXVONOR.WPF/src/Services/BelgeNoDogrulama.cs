/*
 * Checks document numbers against a fixed 16-character pattern, and at save time warns the user
 * through a message window when a non-empty number fails it.
 */
using System;
using System.Text.RegularExpressions;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.Services
{
    public static class BelgeNoDogrulama
    {
        /// <summary>Örn: AMC2026000000001 (3 harf + 4 hane yıl + 9 hane sıra = 16)</summary>
        public static string OrnekFormat
        {
            get { return string.Format("AMC{0}000000001", DateTime.Now.Year); }
        }

        public static bool Gecerli(string belgeNo, out string hata)
        {
            hata = null;
            // Null becomes empty and surrounding spaces are removed, so ' AMC2026000000001 '
            // passes.
            var belgeNoDeger = (belgeNo ?? string.Empty).Trim();
            var yil = DateTime.Now.Year;
            // The pattern is three letters in either case, a four-digit year from 1900 to 2999,
            // then nine digits. The year is not compared with the current one, which only feeds
            // the example in the message. For example, AMC2026000000001 passes and AMC26000000001
            // fails.
            var belgeNoRegex = new Regex(@"^[A-Za-z]{3}(19|2[0-9])[0-9]{2}[0-9]{9}$");
            if (!belgeNoRegex.IsMatch(belgeNoDeger))
            {
                hata = "Belge Numarası biçimi geçersiz. Olması gereken: 3 harf + yıl + 9 haneli sayı " +
                       $"(toplam 16 karakter, örn: AMC{yil}000000001).";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Kaydet noktasında çağrılır. Geçersiz ise uyarı gösterir; true = kaydetmeye devam et.
        /// Boş belge numaraları geçerli kabul edilir.
        /// </summary>
        public static bool KayitOncesiKontrol(string belgeNo)
        {
            if (string.IsNullOrWhiteSpace(belgeNo)) return true;
            if (!Gecerli(belgeNo, out var hata))
            {
                BilgiMesajWindow.Goster("Belge Numarası", hata, BilgiMesajWindow.BilgiTipi.Uyari);
                return false;
            }
            return true;
        }
    }
}
