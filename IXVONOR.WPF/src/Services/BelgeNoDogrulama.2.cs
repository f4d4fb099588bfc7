using System;
using System.Text.RegularExpressions;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// Stok Hareket "Belge Numarası" doğrulaması (ana ekran + kiosk ortak).
    /// Kural: 3 harf + 4 hane yıl + 9 hane sayısal sıra → toplam 16 karakter.
    /// Örn: <c>AMC2026000000001</c>.
    /// </summary>
    public static class BelgeNoDogrulama
    {
        /// <summary>Hata mesajında gösterilen bugüne ait örnek format.</summary>
        public static string OrnekFormat =>
            $"AMC{DateTime.Now.Year}000000001";

        /// <summary>
        /// Belge Numarası doğrula. Geçerliyse true; geçersizse false + <paramref name="hata"/> açıklama metni.
        /// </summary>
        public static bool Gecerli(string belgeNo, out string hata)
        {
            hata = null;
            // A null input becomes empty and fails the match. Surrounding spaces are trimmed
            // before checking, so " AMC2026000000001 " is accepted.
            string v = (belgeNo ?? string.Empty).Trim();
            int buYil = DateTime.Now.Year;

            // ^[A-Za-z]{3} = 3 harf, (19|2[0-9]) = 1900-2099 arası yıl (4 hane),
            // [0-9]{9} = 9 haneli sıra. Toplam: 3+4+9 = 16 karakter.
            var re = new Regex(@"^[A-Za-z]{3}(19|2[0-9])[0-9]{2}[0-9]{9}$");
            // The year part accepts any value from 1900 to 2099 and is not compared with buYil,
            // which only appears in the example text. The letters are ASCII only, so Turkish
            // letters such as 'Ç' fail.
            if (!re.IsMatch(v))
            {
                hata = "Belge Numarası biçimi geçersiz. Olması gereken: 3 harf + yıl + 9 haneli sayı " +
                       $"(toplam 16 karakter, örn: AMC{buYil}000000001).";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Kaydet/yaz/onay ANINDA çağır: Belge Numarası girilmişse doğrula, geçersizse kullanıcıyı uyar
        /// ve false döndür (işlem iptal). Boşsa sessizce true (belge numaraları istege bağlı).
        /// </summary>
        public static bool KayitOncesiKontrol(string belgeNo)
        {
            // Empty or whitespace-only input skips Gecerli entirely, so no warning window is
            // shown.
            if (string.IsNullOrWhiteSpace(belgeNo)) return true;
            if (!Gecerli(belgeNo, out string hata))
            {
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster(
                    "Belge Numarası", hata, IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
                return false;
            }
            return true;
        }
    }
}
