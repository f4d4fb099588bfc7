/*
 * Checks production rules: the remaining, completed and exceeded values of a work order row, how
 * each listed screen reads a scale line with a dot decimal under Turkish culture, and that a
 * failed read of produced totals throws. The scale test creates each view model without running
 * its constructor and calls the private ParseTeraziDegeri by reflection, so it needs no window or
 * services.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using IXVONOR.WPF.Helpers;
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
            // 10 ordered minus 7 produced leaves 3.
            Assert.Equal(3, acik.KalanMiktar);
            Assert.False(acik.Tamamlandi);

            var tam = new UretimIsEmriSatiri { Miktar = 10, UretilenMiktar = 10 };
            Assert.Equal(0, tam.KalanMiktar);
            Assert.True(tam.Tamamlandi);
            Assert.False(tam.UretilenAsildi);

            var asilan = new UretimIsEmriSatiri { Miktar = 10, UretilenMiktar = 12 };
            // 12 produced against 10 clamps Kalan at 0 and sets UretilenAsildi, which stays false
            // at exactly 10.
            Assert.Equal(0, asilan.KalanMiktar);
            Assert.True(asilan.Tamamlandi);
            Assert.True(asilan.UretilenAsildi);
        }

        [Theory]
        [InlineData(typeof(FireCikisViewModel))]
        [InlineData(typeof(HalUretimViewModel))]
        [InlineData(typeof(HammaddeGirisViewModel))]
        [InlineData(typeof(IkinciKaliteUretimViewModel))]
        [InlineData(typeof(IsEmriUretimViewModel))]
        [InlineData(typeof(MarketUretimViewModel))]
        [InlineData(typeof(SerbestUretimViewModel))]
        [InlineData(typeof(BitmisUrunGirisViewModel))]
        public void TeraziSatiri_TurkceKulturdeNoktaOndalikOkunur(Type ekran)
        {
            // The scale sends "ST,GS,01, 12.50 kg" whatever the culture the program runs under.
            var onceki = Thread.CurrentThread.CurrentCulture;
            // Under tr-TR the comma is the decimal separator, so a culture-dependent parse would
            // misread 12.50.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                // GetUninitializedObject skips the constructor and leaves every field at its
                // default, so the parse must not depend on instance state.
                var vm = FormatterServices.GetUninitializedObject(ekran);
                const BindingFlags ozel = BindingFlags.Instance | BindingFlags.NonPublic;
                // Some screens inherit the method, so the search goes one level up to the base
                // type.
                var oku = ekran.GetMethod("ParseTeraziDegeri", ozel) ?? ekran.BaseType.GetMethod("ParseTeraziDegeri", ozel);
                Assert.Equal(12.5, (double?)oku.Invoke(vm, new object[] { "ST,GS,01, 12.50 kg" }));
            }
            finally { Thread.CurrentThread.CurrentCulture = onceki; }
        }

        [Fact]
        public void UretilenMiktar_VeritabaniHatasiSifirDegilHataVerir()
        {
            // A produced total that cannot be read must not pass as 0 produced.
            Assert.ThrowsAny<Exception>(() => UretilenMiktarTablosu.Yukle("Data Source=127.0.0.1,1;Connect Timeout=2;User ID=x;Password=y"));
        }
    }
}
