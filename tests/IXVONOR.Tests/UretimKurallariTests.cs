using IXVONOR.WPF.ViewModels;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// Hal, Market ve 2. kalite üretim ekranlarının WPF ve SQL Server olmadan çalışan kuralları.
    /// </summary>
    public class UretimKurallariTests
    {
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
    }
}
