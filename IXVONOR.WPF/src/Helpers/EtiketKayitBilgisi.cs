using System;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Etiket ve belgelerin en altına küçük yazıyla basılan kayıt izi:
    /// "Kaydeden: Ali Veli 05.03.2025 14:20 | Güncelleyen: Ayşe Kara 06.03.2025 09:05".
    /// </summary>
    public static class EtiketKayitBilgisi
    {
        private const string ZamanBicimi = "dd.MM.yyyy HH:mm";

        /// <summary>
        /// Kişi ve zamanı boş olan kısım yazılmaz; hiçbiri yoksa boş metin döner.
        /// duplicate false iken güncelleme, kayıtla aynı kişi ve aynı dakikaysa tekrar yazılmaz;
        /// true iken yine de yazılır.
        /// </summary>
        public static string Olustur(string kaydeden, DateTime? kayitZamani,
                                     string guncelleyen = null, DateTime? guncellemeZamani = null,
                                     bool duplicate = false)
        {
            string kayit = Parca(kaydeden, kayitZamani);
            string guncelleme = Parca(guncelleyen, guncellemeZamani);

            if (kayit != null && guncelleme != null && !duplicate && kayit == guncelleme)
                guncelleme = null;

            if (kayit == null && guncelleme == null) return string.Empty;
            if (guncelleme == null) return "Kaydeden: " + kayit;
            if (kayit == null) return "Güncelleyen: " + guncelleme;
            return "Kaydeden: " + kayit + " | Güncelleyen: " + guncelleme;
        }

        private static string Parca(string kisi, DateTime? zaman)
        {
            string k = string.IsNullOrWhiteSpace(kisi) ? null : kisi.Trim();
            string z = zaman?.ToString(ZamanBicimi);
            if (k == null && z == null) return null;
            if (k == null) return z;
            if (z == null) return k;
            return k + " " + z;
        }
    }
}
