/*
 * Tests the label and document helpers: the saved/updated-by text on labels, Code 39 barcode
 * patterns, label titles taken from the document type, and the row table of the customer dispatch
 * document. Each culture-dependent call runs inside Kulturde under the invariant culture, so dates
 * and numbers match the expected strings on any machine, and the previous culture is restored in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using IXVONOR.Core.Enums;
using IXVONOR.WPF.Helpers;
using Xunit;

namespace IXVONOR.Tests
{
    public class EtiketVeBelgeYardimcilariTests
    {
        private static T Kulturde<T>(Func<T> f)
        {
            var eski = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try { return f(); }
            finally { Thread.CurrentThread.CurrentCulture = eski; }
        }

        [Fact]
        public void KayitBilgisi_KayitVeGuncellemeKisimlariniYazar()
        {
            var kayit = new DateTime(2025, 3, 5, 14, 20, 0);
            var guncelleme = new DateTime(2025, 3, 6, 9, 5, 0);

            Assert.Equal("Kaydeden: Ali Veli 05.03.2025 14:20",
                Kulturde(() => EtiketKayitBilgisi.Olustur("Ali Veli", kayit)));
            Assert.Equal("Güncelleyen: Ayşe 06.03.2025 09:05",
                Kulturde(() => EtiketKayitBilgisi.Olustur(null, null, "Ayşe", guncelleme)));
            // When the users or times differ, the saved and updated parts are joined with " | ".
            Assert.Equal("Kaydeden: Ali Veli 05.03.2025 14:20 | Güncelleyen: Ayşe 06.03.2025 09:05",
                Kulturde(() => EtiketKayitBilgisi.Olustur("Ali Veli", kayit, "Ayşe", guncelleme, false)));
            // Kullanıcı yoksa yalnız zaman yazılır; hiçbir bilgi yoksa boş metin.
            Assert.Equal("Kaydeden: 05.03.2025 14:20", Kulturde(() => EtiketKayitBilgisi.Olustur(" ", kayit)));
            // This call is outside Kulturde because an empty result has nothing culture-dependent
            // in it.
            Assert.Equal("", EtiketKayitBilgisi.Olustur(null, null, null, null));
        }

        [Fact]
        public void KayitBilgisi_AyniKisiVeDakikadakiGuncellemeYalnizDuplicateIleTekrarlanir()
        {
            var zaman = new DateTime(2025, 3, 5, 14, 20, 0);
            // The same user within the same minute (30 s later) shows only the saved part when the
            // last flag is false. Passing true repeats the updated part anyway.
            Assert.Equal("Kaydeden: Ali 05.03.2025 14:20",
                Kulturde(() => EtiketKayitBilgisi.Olustur("Ali", zaman, "Ali", zaman.AddSeconds(30), false)));
            Assert.Equal("Kaydeden: Ali 05.03.2025 14:20 | Güncelleyen: Ali 05.03.2025 14:20",
                Kulturde(() => EtiketKayitBilgisi.Olustur("Ali", zaman, "Ali", zaman, true)));
        }

        [Fact]
        public void Code39_EtiketNumarasiniStandartDesenleCizer()
        {
            // '*' = 100010111011101, '1' = 111010001010111 (dar 1, geniş 3 modül), aralarda 1 boşluk.
            Assert.Equal("100010111011101" + "0" + "111010001010111" + "0" + "100010111011101",
                         BarkodHelper.Code39Desen("1"));
            // Her karakter 16 modül (15 + ara boşluk), son karakterde ara boşluk yok.
            Assert.Equal((7 + 2) * 16 - 1, BarkodHelper.Code39Desen("4512300").Length);
        }

        [Fact]
        public void Code39_KucukHarfiBuyutur_KodlanamayaniVeYildiziAtlar()
        {
            // Lowercase input is uppercased before encoding, so "ab-1" and "AB-1" draw the same
            // pattern.
            Assert.Equal(BarkodHelper.Code39Desen("AB-1"), BarkodHelper.Code39Desen("ab-1"));
            // '_' and '*' are dropped from the input, so "IADE_1*" encodes as "IADE1", and null
            // encodes like the empty string.
            Assert.Equal(BarkodHelper.Code39Desen("IADE1"), BarkodHelper.Code39Desen("IADE_1*"));
            Assert.Equal(BarkodHelper.Code39Desen(""), BarkodHelper.Code39Desen(null));
        }

        [Fact]
        public void EtiketBasligi_EvrakTipindenGelir_BilinmeyendeYedekKullanilir()
        {
            Assert.Equal("HAMMADDE GİRİŞ", EtiketBaslikHelper.Baslik((int)NorveliaVeLogoEvrakTipi.HammaddeGiris));
            // A known type's title wins, and the fallback text is ignored.
            Assert.Equal("SERBEST ÜRETİM", EtiketBaslikHelper.Baslik(17, "yok sayılır"));
            // An unknown type uses the fallback trimmed of spaces. Without a fallback, the title
            // is "ETİKET".
            Assert.Equal("Cari Sevk X", EtiketBaslikHelper.Baslik(999, " Cari Sevk X "));
            Assert.Equal("Yok", EtiketBaslikHelper.Baslik((int)NorveliaVeLogoEvrakTipi.Yok));
            Assert.Equal("ETİKET", EtiketBaslikHelper.Baslik(999));
        }

        [Fact]
        public void CariSevkBelgesi_SatirlariNumaralarVeToplamlariVerir()
        {
            var model = new CariSevkBelgeModel
            {
                EvrakNo = 42,
                Satirlar = new List<CariSevkBelgeSatiri>
                {
                    new CariSevkBelgeSatiri { EtiketNo = 1001, StokKodu = "ELMA.01", StokAdi = "Elma", Parti = "P1", Miktar = 40, Birim = "KASA", NetAgirlik = 500.5, BrutAgirlik = 540 },
                    new CariSevkBelgeSatiri { EtiketNo = 1002, StokKodu = "ARMUT.02", Miktar = 2, NetAgirlik = 100.25, BrutAgirlik = 110 },
                }
            };
            // Expect a header row, one row per line and a totals row: 4 rows for 2 lines.
            var satirlar = Kulturde(() => CariSevkBelgeYazici.TabloSatirlari(model));

            Assert.Equal(4, satirlar.Count);
            Assert.Equal(new[] { "Etiket", "Stok", "Miktar", "Net kg" }, satirlar[0]);
            // The row number prefixes the label, and the stock cell joins code, name and "Parti:"
            // with newlines. The quantity has two decimals with its unit; the second line has no
            // name, lot or unit, so those parts are left out.
            Assert.Equal(new[] { "1. 1001", "ELMA.01\nElma\nParti: P1", "40.00 KASA", "500.50" }, satirlar[1]);
            Assert.Equal(new[] { "2. 1002", "ARMUT.02", "2.00", "100.25" }, satirlar[2]);
            // The totals row shows the line count, gross 540 + 110 = 650.00 and net 500.5 + 100.25
            // = 600.75.
            Assert.Equal(new[] { "Kalem: 2", "", "Brüt: 650.00", "600.75" }, satirlar[3]);

            // Kalemsiz belgede yalnız başlık ve sıfır toplam satırı kalır.
            var bos = Kulturde(() => CariSevkBelgeYazici.TabloSatirlari(new CariSevkBelgeModel { Satirlar = null }));
            // Null Satirlar is treated as an empty list, so the totals row sits right after the
            // header at index 1.
            Assert.Equal(new[] { "Kalem: 0", "", "Brüt: 0.00", "0.00" }, bos[1]);
        }
    }
}
