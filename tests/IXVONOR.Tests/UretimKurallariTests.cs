using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IXVONOR.Core.Helpers;
using IXVONOR.WPF.ViewModels;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// Hal, Market ve 2. kalite üretim ekranlarının WPF ve SQL Server olmadan çalışan kuralları.
    /// </summary>
    public class UretimKurallariTests
    {
        private class Ggn
        {
            public string MusteriKodu, Kodu;
            public Ggn(string musteri, string kod) { MusteriKodu = musteri; Kodu = kod; }
        }

        [Fact]
        public void IsEmriSatiri_KalanMiktarEksiyeInmez_TamamlananVeAsilanAyrilir()
        {
            // Kalan miktar etiket basımını sınırlar; tamamlanan iş emri listeden düşer.
            var acik = new UretimIsEmriSatiri { Miktar = 10, UretilenMiktar = 7 };
            Assert.Equal(3, acik.KalanMiktar);
            Assert.False(acik.Tamamlandi);

            var tam = new UretimIsEmriSatiri { Miktar = 10, UretilenMiktar = 10 };
            Assert.Equal(0, tam.KalanMiktar);
            Assert.True(tam.Tamamlandi);
            Assert.False(tam.UretilenAsildi);

            var asilan = new UretimIsEmriSatiri { Miktar = 10, UretilenMiktar = 12 };
            Assert.Equal(0, asilan.KalanMiktar);
            Assert.True(asilan.Tamamlandi);
            Assert.True(asilan.UretilenAsildi);
        }

        [Fact]
        public void GgnSecimi_UreticininGgnlerindenBiriSeciliyseVeUreticiBossaSecimKorunur()
        {
            var a1 = new Ggn("U1", "A1"); var a2 = new Ggn("U1", "A2"); var b = new Ggn("U2", "B");
            var tum = new List<Ggn> { a1, a2, b };

            Assert.Equal(GgnSecimSonucu.Degismedi,
                GgnSecimKurali.Karar(tum, g => g.MusteriKodu, "u1", a2, out var secilen, out var adaylar));
            Assert.Same(a2, secilen);
            Assert.Equal(2, adaylar.Count);

            Assert.Equal(GgnSecimSonucu.Degismedi,
                GgnSecimKurali.Karar(tum, g => g.MusteriKodu, "  ", b, out secilen, out adaylar));
            Assert.Same(b, secilen);
            Assert.Empty(adaylar);
        }

        [Fact]
        public void GgnListesi_UreticininGgnleriKodSirasiylaBasaAlinir_DigerleriSirasiniKorur()
        {
            var x = new Ggn("U2", "X"); var b = new Ggn("U1", "b"); var y = new Ggn(null, "Y"); var a = new Ggn(" u1 ", "A");
            var liste = new ObservableCollection<Ggn> { x, b, y, a };

            GgnSecimKurali.UreticininGgnleriniOneAl(liste, g => g.MusteriKodu, g => g.Kodu, "U1");

            Assert.Equal(new[] { "A", "b", "X", "Y" }, liste.Select(g => g.Kodu).ToArray());
        }
    }
}
