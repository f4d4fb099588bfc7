/*
 * Drives TanimEkleViewModel with a save callback whose result the test switches, recording every
 * code sent to save and every RequestClose value, to check the order of validation, save and
 * close.
 */
using System.Collections.Generic;
using IXVONOR.WPF.ViewModels;
using Xunit;

namespace IXVONOR.Tests
{
    public class TanimKurallariTests
    {
        /// <summary>
        /// Hızlı tanım ekleme ("+" → TanimHizliEkle → TanimEkleViewModel): boş kod kaydetmeye
        /// gitmez; kaydetme false dönerse pencere açık kalır; true dönerse kod alınır ve pencere
        /// true sonuçla kapanır.
        /// </summary>
        [Fact]
        public void TanimEkle_BosKodReddedilir_KayitSonucuPencereyiKapatir()
        {
            var gelenler = new List<string>();
            bool kayitBasarili = false;
            var kapanislar = new List<bool>();
            // The callback records each code and returns whatever kayitBasarili holds at the time
            // of the call.
            var vm = new TanimEkleViewModel("Bölge Ekle", "Bölge Kodu", kod => { gelenler.Add(kod); return kayitBasarili; });
            vm.RequestClose += kapanislar.Add;

            vm.Kodu = "   ";
            vm.KaydetCommand.Execute(null);
            Assert.Empty(gelenler);
            // A blank code never reaches the callback.
            Assert.Equal("Kod zorunludur", vm.StatusMessage);

            vm.Kodu = "b1";
            vm.KaydetCommand.Execute(null);
            Assert.Equal(new[] { "b1" }, gelenler);
            // A failed save neither closes the window nor sets SonEklenenKodu.
            Assert.Empty(kapanislar);
            Assert.Null(vm.SonEklenenKodu);

            kayitBasarili = true;
            vm.KaydetCommand.Execute(null);
            Assert.Equal(new[] { true }, kapanislar);
            Assert.Equal("b1", vm.SonEklenenKodu);

            // Cancel raises RequestClose with false after the earlier true.
            vm.IptalCommand.Execute(null);
            Assert.Equal(new[] { true, false }, kapanislar);
        }
    }
}
