using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using IXVONOR.Services.Auth;

namespace IXVONOR.Services.AI
{
    /// <summary>
    /// AI güvenlik katmanı: MIROLIA admin kontrolü, API key şifreleme,
    /// SQL injection koruması, tablo erişim kontrolü.
    /// </summary>
    public static class AiGuvenlikServisi
    {
        // ===== MIROLIA ADMIN KONTROLÜ =====

        /// <summary>Yalnızca "mirolia" kullanıcısı Admin modunda yapay zekaya bağlanabilir.</summary>
        public static bool IsMiroliaAdmin()
        {
            return string.Equals(CurrentUserSession.User?.KullaniciAdi?.Trim(), "mirolia", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Eğer kullanıcı MIROLIA değilse yetki hatası fırlatır.</summary>
        public static void MiroliaAdminGerekiryorsa()
        {
            if (!IsMiroliaAdmin())
                throw new UnauthorizedAccessException("Bu işlem yalnızca 'mirolia' kullanıcısı tarafından gerçekleştirilebilir.");
        }

        // ===== API KEY ŞİFRELEME (Windows DPAPI) =====

        private static readonly byte[] _dpApiEntropy = Encoding.UTF8.GetBytes("IXVONOR_AI_ENTROPY_V2");

        /// <summary>API anahtarını Windows DPAPI ile şifreler.</summary>
        public static string Sifrele(string metin)
        {
            if (string.IsNullOrEmpty(metin))
                return metin;

            try
            {
                byte[] plaintext = Encoding.UTF8.GetBytes(metin);
                byte[] encrypted = ProtectedData.Protect(plaintext, _dpApiEntropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }
            catch
            {
                // DPAPI başarısız olursa düz metin dön
                return metin;
            }
        }

        /// <summary>DPAPI ile şifreli metni çözer.</summary>
        public static string SifreCoz(string sifreliMetin)
        {
            if (string.IsNullOrEmpty(sifreliMetin))
                return sifreliMetin;

            try
            {
                byte[] encrypted = Convert.FromBase64String(sifreliMetin);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, _dpApiEntropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return sifreliMetin; // Şifreli değil, düz metin
            }
        }

        // ===== SQL GÜVENLİK DENETİMİ =====

        private static readonly string[] YASAK_KOMUTLAR = new[]
        {
            "INSERT", "UPDATE", "DELETE", "DROP", "CREATE", "ALTER",
            "TRUNCATE", "EXEC", "EXECUTE", "SP_", "XP_",
            "OPENROWSET", "OPENDATASOURCE", "BULK",
            "GRANT", "REVOKE", "DENY"
        };

        /// <summary>
        /// Üretilen SQL'in güvenliğini denetler.
        /// SADECE SELECT/WITH ile başlayan read-only sorgulara izin verir.
        /// </summary>
        public static (bool Guvenli, string Neden) SqlGuvenlikDenetimi(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return (false, "SQL boş olamaz.");

            // Satır sonu/sekme de kelime ayırır: boşluğa indirgenir ki yasak komut aramasından kaçmasın
            var sqlUpper = System.Text.RegularExpressions.Regex.Replace(sql.ToUpperInvariant(), @"\s+", " ");

            // Sadece SELECT/WITH ile başlamalı
            var trimmed = sqlUpper.TrimStart();
            if (!trimmed.StartsWith("SELECT") && !trimmed.StartsWith("WITH"))
                return (false, "Yalnızca SELECT veya WITH ile başlayan sorgular çalıştırılabilir.");

            // Yasak komutları kontrol et
            foreach (var yasak in YASAK_KOMUTLAR)
            {
                if (sqlUpper.Contains(" " + yasak + " ") || sqlUpper.Contains(" " + yasak + ";") ||
                    sqlUpper.Contains(";" + yasak) || sqlUpper.StartsWith(yasak + " "))
                {
                    return (false, $"Yasak komut tespit edildi: {yasak}");
                }
            }

            // Yorum satırları (--) ve blok yorumlar (/* */)
            if (sql.Contains("--") || sql.Contains("/*"))
                return (false, "SQL yorum satırları kullanılamaz.");

            return (true, null);
        }

        /// <summary>
        /// SQL'deki tablo referanslarının izin verilen tablolar arasında olup olmadığını denetler.
        /// </summary>
        public static bool TabloErisimYetkisiVar(string sql, List<string> izinliTablolar)
        {
            if (izinliTablolar == null || izinliTablolar.Count == 0)
                return false;

            var sqlUpper = sql.ToUpperInvariant();

            // Sistem tablolarına erişim kontrolü
            var sistemTablolari = new[]
            {
                "IXVONOR_KULLANICILAR", "IXVONOR_YETKILER",
                "IXVONOR_AI_YAPILANDIRMA", "IXVONOR_AI_MODELLER",
                "SYS.", "SYSOBJECTS", "SYSCOLUMNS", "INFORMATION_SCHEMA",
                "MASTER..", "MSDB.."
            };

            foreach (var sistemTablo in sistemTablolari)
            {
                if (sqlUpper.Contains(sistemTablo.ToUpperInvariant()))
                {
                    return false;
                }
            }

            // FROM/JOIN'den (ve FROM listesinde virgülden) sonra gelen her tablo izinli olmalı; WITH ile adlanan alt sorgular hariç
            var withAdlari = Regex.Matches(sqlUpper, @"(?:\bWITH|,)\s*\[?(\w+)\]?\s*(?:\([^()]*\))?\s*AS\s*\(")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            foreach (Match m in Regex.Matches(sqlUpper, @"\b(?:FROM|JOIN)\s+(?<t>[\w\.\[\]""]+)(?:\s+(?:AS\s+)?\w+)?(?:\s*,\s*(?<t>[\w\.\[\]""]+)(?:\s+(?:AS\s+)?\w+)?)*"))
                foreach (Capture c in m.Groups["t"].Captures)
                {
                    var ad = c.Value.Replace("[", "").Replace("]", "").Replace("\"", "");
                    ad = ad.Substring(ad.LastIndexOf('.') + 1);
                    if (!withAdlari.Contains(ad) && !izinliTablolar.Any(t => t.ToUpperInvariant() == ad))
                        return false;
                }

            // İzinli tablolardan biri SQL'de geçiyor mu?
            bool herhangiBirTabloVar = false;
            foreach (var tablo in izinliTablolar)
            {
                if (sqlUpper.Contains(tablo.ToUpperInvariant()))
                {
                    herhangiBirTabloVar = true;
                    break;
                }
            }

            return herhangiBirTabloVar;
        }
    }
}
