/*
 * Turns a document type number into the heading printed on labels and slips, which is also shown
 * as the type's name in lists. A fixed table keyed by the enum's int values supplies the Turkish
 * headings. Baslik falls back, in order, to a name the caller supplies, the enum member's
 * identifier, and finally the word ETİKET, so it never returns null.
 */
using System;
using System.Collections.Generic;
using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Evrak tipinden etiket/belge başlığını verir; aynı ad rapor sekmelerinde ve listelerde
    /// evrak tipi adı olarak da gösterilir.
    /// </summary>
    public static class EtiketBaslikHelper
    {
        /// <summary>
        /// Keys are the enum values cast to int, so a caller holding a raw type number can look it
        /// up directly; a type missing here still gets a name from the fallbacks in Baslik.
        /// </summary>
        private static readonly Dictionary<int, string> _basliklar = new Dictionary<int, string>
        {
            { (int)NorveliaVeLogoEvrakTipi.Mustahsil, "MÜSTAHSİL" },
            { (int)NorveliaVeLogoEvrakTipi.DepoTransfer, "DEPO TRANSFER" },
            { (int)NorveliaVeLogoEvrakTipi.Uretim, "ÜRETİM" },
            { (int)NorveliaVeLogoEvrakTipi.AlisSiparisi, "ALIŞ SİPARİŞİ" },
            { (int)NorveliaVeLogoEvrakTipi.SatisSiparisi, "SATIŞ SİPARİŞİ" },
            { (int)NorveliaVeLogoEvrakTipi.AlisIrsaliyesi, "ALIŞ İRSALİYESİ" },
            { (int)NorveliaVeLogoEvrakTipi.SatisIrsaliyesi, "SATIŞ İRSALİYESİ" },
            { (int)NorveliaVeLogoEvrakTipi.AracYukleme, "ARAÇ YÜKLEME" },
            { (int)NorveliaVeLogoEvrakTipi.Rework1, "REWORK 1" },
            { (int)NorveliaVeLogoEvrakTipi.AracYerlestirme1, "ARAÇ YERLEŞTİRME 1" },
            { (int)NorveliaVeLogoEvrakTipi.AracYerlestirme2, "ARAÇ YERLEŞTİRME 2" },
            { (int)NorveliaVeLogoEvrakTipi.HalCikis, "HAL ÇIKIŞ" },
            { (int)NorveliaVeLogoEvrakTipi.HammaddeGiris, "HAMMADDE GİRİŞ" },
            { (int)NorveliaVeLogoEvrakTipi.HammaddeDokum, "HAMMADDE DÖKÜM" },
            { (int)NorveliaVeLogoEvrakTipi.IkinciKaliteUretim, "2. KALİTE ÜRETİM" },
            { (int)NorveliaVeLogoEvrakTipi.MarketUretim, "MARKET ÜRETİM" },
            { (int)NorveliaVeLogoEvrakTipi.Rework2, "REWORK 2" },
            { (int)NorveliaVeLogoEvrakTipi.SerbestUretim, "SERBEST ÜRETİM" },
            { (int)NorveliaVeLogoEvrakTipi.HalGiris, "HAL GİRİŞ" },
            { (int)NorveliaVeLogoEvrakTipi.PaletBozma, "PALET BOZMA" },
            { (int)NorveliaVeLogoEvrakTipi.HalUretim, "HAL ÜRETİM" },
            { (int)NorveliaVeLogoEvrakTipi.CariSevkHal, "CARİ SEVK HAL" },
            { (int)NorveliaVeLogoEvrakTipi.CariSevkMarket, "CARİ SEVK MARKET" },
            { (int)NorveliaVeLogoEvrakTipi.CariSevkIkinciKalite, "CARİ SEVK 2. KALİTE" },
            { (int)NorveliaVeLogoEvrakTipi.Fire, "FİRE ÇIKIŞI" },
            { (int)NorveliaVeLogoEvrakTipi.HammddeGirisiFreezeDry, "FD HAMMADDE GİRİŞ" },
            { (int)NorveliaVeLogoEvrakTipi.UretimSonrasiTransferFreezeDry, "FD ÜRETİM SONRASI TRANSFER" },
            { (int)NorveliaVeLogoEvrakTipi.PaketlemeSonrasiTransferFreezeDry, "FD PAKETLEME SONRASI TRANSFER" },
            { (int)NorveliaVeLogoEvrakTipi.BitmisUrunGiris, "BİTMİŞ ÜRÜN GİRİŞ" },
            { (int)NorveliaVeLogoEvrakTipi.BitmisUrunCikis, "BİTMİŞ ÜRÜN ÇIKIŞ" },
            { (int)NorveliaVeLogoEvrakTipi.IadeGirisi, "İADE GİRİŞİ" },
        };

        /// <summary>
        /// Bilinen tipler için sabit başlık; bilinmeyen tipte çağıranın verdiği ad (yedek),
        /// o da yoksa enum üyesinin adı, o da yoksa "ETİKET".
        /// </summary>
        public static string Baslik(int evrakTipi, string yedek = null)
        {
            // A table entry always wins, even when the caller also passes a yedek name.
            if (_basliklar.TryGetValue(evrakTipi, out var baslik)) return baslik;
            // Only a non-blank yedek is used, and it is trimmed: "  HAL  " becomes "HAL".
            if (!string.IsNullOrWhiteSpace(yedek)) return yedek.Trim();
            // For a defined member missing from the table, this returns its identifier as written
            // in code rather than an upper-case Turkish title; for an int with no member, GetName
            // returns null and ETİKET is used.
            return Enum.GetName(typeof(NorveliaVeLogoEvrakTipi), evrakTipi) ?? "ETİKET";
        }
    }
}
