/*
 * Maps kiosk button titles to menu group names and group names to sort positions, so a menu can
 * bucket its buttons with Grup and order the buckets with Sira. Both lookups are exact string
 * matches against fixed dictionaries. Unknown or null input falls back to Diger and its position
 * 99, which sorts after the nine named groups.
 */
using System.Collections.Generic;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Kiosk işlem butonlarının başlıklarını menü gruplarına ve grupları
    /// sıralarına eşleyen ortak harita.
    /// </summary>
    public static class KioskIslemGruplari
    {
        /// <summary>
        /// A null title is looked up as an empty string, which is not a key, so it lands in Diger.
        /// For example, "Araç Yükleme" returns "Sevkiyat ve Araç Yükleme", whose Sira is 7.
        /// </summary>
        public static string Grup(string butonBasligi) =>
            _butonGrubu.TryGetValue(butonBasligi ?? "", out var g) ? g : Diger;

        /// <summary>
        /// Meant for the names Grup returns; any other name, including null, gets 99.
        /// </summary>
        public static int Sira(string grupAdi) =>
            _grupSirasi.TryGetValue(grupAdi ?? "", out var s) ? s : DigerSira;

        /// <summary>
        /// Used as a key in both dictionaries and as both fallbacks, so unmatched buttons and the
        /// explicit Diğer group end up in the same bucket at the same position.
        /// </summary>
        public const string Diger = "Diğer İşlemler";
        private const int DigerSira = 99;

        /// <summary>
        /// Positions 1 through 9 leave a gap before 99, so new groups can be numbered in between
        /// and still sort before Diger.
        /// </summary>
        private static readonly Dictionary<string, int> _grupSirasi = new Dictionary<string, int>
        {
            { "Sipariş İşlemleri", 1 },
            { "İş Emri İşlemleri", 2 },
            { "Hammadde İşlemleri", 3 },
            { "Üretim İşlemleri", 4 },
            { "Etiket İşlemleri", 5 },
            { "Depo / Stok İşlemleri", 6 },
            { "Sevkiyat ve Araç Yükleme", 7 },
            { "Freeze-Dry (FD) İşlemleri", 8 },
            { "Raporlar ve İzleme", 9 },
            { Diger, DigerSira },
        };

        /// <summary>
        /// Keys must match button titles character for character, because the default string
        /// comparer is ordinal and case-sensitive. Every value must also be a key of _grupSirasi,
        /// or that group sorts at 99 like Diger.
        /// </summary>
        private static readonly Dictionary<string, string> _butonGrubu = new Dictionary<string, string>
        {
            { "Sipariş Oluştur", "Sipariş İşlemleri" },
            { "Sipariş Listesi", "Sipariş İşlemleri" },
            { "Bekleyen Siparişler", "Sipariş İşlemleri" },

            { "İş Emri Oluştur", "İş Emri İşlemleri" },
            { "Serbest İş Emri", "İş Emri İşlemleri" },
            { "İş Emri Değiştir", "İş Emri İşlemleri" },

            { "Hammadde Girişi", "Hammadde İşlemleri" },
            { "Hammadde Döküm", "Hammadde İşlemleri" },
            { "Hammadde Envanter", "Hammadde İşlemleri" },

            { "İş Emri Üretim", "Üretim İşlemleri" },
            { "Serbest Üretim", "Üretim İşlemleri" },
            { "Hal Üretim", "Üretim İşlemleri" },
            { "Market Üretim", "Üretim İşlemleri" },
            { "2. Kalite Üretim", "Üretim İşlemleri" },
            { "Palet Bozma", "Üretim İşlemleri" },
            { "Fire Çıkışı", "Üretim İşlemleri" },

            { "Etiket Düzeltme", "Etiket İşlemleri" },
            { "Etiketleri Siparişe Aktar", "Etiket İşlemleri" },

            { "Bitmiş Ürün Giriş", "Depo / Stok İşlemleri" },
            { "Bitmiş Ürün Çıkış", "Depo / Stok İşlemleri" },
            { "İade Girişi", "Depo / Stok İşlemleri" },

            { "Sevkiyata Hazır Onayı", "Sevkiyat ve Araç Yükleme" },
            { "Araç Yükleme", "Sevkiyat ve Araç Yükleme" },
            { "Yükleme Raporu", "Sevkiyat ve Araç Yükleme" },
            { "Cari Sevk Market", "Sevkiyat ve Araç Yükleme" },
            { "Cari Sevk Hal", "Sevkiyat ve Araç Yükleme" },
            { "Cari Sevk 2. Kalite", "Sevkiyat ve Araç Yükleme" },

            { "FD Hammadde Giriş", "Freeze-Dry (FD) İşlemleri" },
            { "FD Üretim Sonrası Transfer", "Freeze-Dry (FD) İşlemleri" },
            { "FD Paketleme Sonrası Transfer", "Freeze-Dry (FD) İşlemleri" },
            { "FD Raporları", "Freeze-Dry (FD) İşlemleri" },

            { "Raporlar", "Raporlar ve İzleme" },
            { "Stok Raporu", "Raporlar ve İzleme" },
            { "Günlük Üretim Raporları", "Raporlar ve İzleme" },
            { "Üretim İzleme", "Raporlar ve İzleme" },
            { "Log Raporu", "Raporlar ve İzleme" },
        };
    }
}
