/*
 * Tests shift-code selection and the pallet-splitting view model. The shift tests fix the hour
 * boundaries of A, B and C and how a shift definition is matched to the current code. The pallet
 * tests build a PaletBozmaViewModel with a chosen label and unit list, then set a target unit and
 * a taken quantity, and check the converted totals, the proportional split of net, gross and tare,
 * rounding, and the validity rule.
 */
using System;
using System.Collections.Generic;
using IXVONOR.Core.Entities;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.ViewModels;
using Xunit;

namespace IXVONOR.Tests
{
    public class FireVePaletKurallariTests
    {
        [Fact]
        public void Vardiya_SaatAraligindanKodVerir_SinirlarDahil()
        {
            var gun = new DateTime(2025, 3, 5);
            // A covers 08:00–16:00 inclusive, B covers 16:01–23:59, and C covers 00:01–07:59.
            Assert.Equal("A", VardiyaYardimcisi.KodGetir(gun.AddHours(8)));
            Assert.Equal("A", VardiyaYardimcisi.KodGetir(gun.AddHours(16)));
            Assert.Equal("B", VardiyaYardimcisi.KodGetir(gun.AddHours(16).AddMinutes(1)));
            Assert.Equal("B", VardiyaYardimcisi.KodGetir(gun.AddHours(23).AddMinutes(59)));
            Assert.Equal("C", VardiyaYardimcisi.KodGetir(gun.AddMinutes(1)));
            Assert.Equal("C", VardiyaYardimcisi.KodGetir(gun.AddHours(7).AddMinutes(59)));
            // 00:00 ne A ne C: B vardiyasına düşer.
            Assert.Equal("B", VardiyaYardimcisi.KodGetir(gun));
        }

        [Fact]
        public void Vardiya_SimdikiKodaUyanTanimBoslukVeHarfBuyuklugunden_BagimsizSecilir()
        {
            var liste = new List<IxvonorVardiyalar>
            {
                new IxvonorVardiyalar { Kodu = " a " },
                new IxvonorVardiyalar { Kodu = "b" },
                new IxvonorVardiyalar { Kodu = "C" },
            };
            // The current code is read before and after SecVardiya, so the test still holds if the
            // clock crosses a shift boundary during the call. The chosen Kodu must equal one of
            // them once trimmed and uppercased.
            var once = VardiyaYardimcisi.KodGetir(DateTime.Now);
            var secilen = VardiyaYardimcisi.SecVardiya(liste);
            var sonra = VardiyaYardimcisi.KodGetir(DateTime.Now);

            Assert.NotNull(secilen);
            Assert.Contains(secilen.Kodu.Trim().ToUpperInvariant(), new[] { once, sonra });
            // No matching definition gives null, and so does a null list.
            Assert.Null(VardiyaYardimcisi.SecVardiya(new List<IxvonorVardiyalar> { new IxvonorVardiyalar { Kodu = "X" } }));
            Assert.Null(VardiyaYardimcisi.SecVardiya(null));
        }

        /// <summary>
        /// Etiket seçilir (veritabanı olmadan birim listesi boş gelir, etiketin kendi birimi eklenir),
        /// ardından stoğun birimleri PAY/PAYDA faktörleriyle verilir.
        /// </summary>
        private static PaletBozmaViewModel Bozma(double miktar, string birim, double net, double brut, double dara,
                                                 params BirimSecim[] birimler)
        {
            var vm = new PaletBozmaViewModel();
            vm.SeciliEtiket = new BozulabilirEtiket
            {
                HareketId = 1, EtiketNumarasi = 1001, StokId = 5, Miktar = miktar, Birim = birim,
                NetAgirlik = net, BrutAgirlik = brut, Dara = dara
            };
            // Setting the label fills Birimler; clearing it and re-adding replaces that list with
            // the test's units and factors.
            vm.Birimler.Clear();
            foreach (var b in birimler) vm.Birimler.Add(b);
            return vm;
        }

        [Fact]
        public void PaletBozma_HedefBirimeCevirirVeAgirliklariOranlaBoler()
        {
            var koli = new BirimSecim { LogicalRef = 1, Ad = "KOLI", Faktor = 12 };
            var adet = new BirimSecim { LogicalRef = 2, Ad = "ADET", Faktor = 1 };
            // The label's unit is "koli" in lowercase, yet it is converted with the KOLI factor of
            // 12.
            var vm = Bozma(2, "koli", 100, 110, 10, koli, adet);

            vm.SeciliHedefBirim = adet;
            vm.AlinanMiktar = 6;

            // 2 KOLI = 24 ADET; 6 alınır, 18 kalır; ağırlıklar 1/4 oranında bölünür.
            Assert.Equal(24, vm.ToplamHedef, 6);
            Assert.Equal(18, vm.KalanMiktar, 6);
            // 6 of 24 is a quarter: net 100/4 = 25, gross 110/4 = 27.5 and tare 10/4 = 2.5. The
            // remaining side gets the other three quarters.
            Assert.Equal(25, vm.AlinanNet, 6);
            Assert.Equal(27.5, vm.AlinanBrut, 6);
            Assert.Equal(2.5, vm.AlinanDara, 6);
            Assert.Equal(75, vm.KalanNet, 6);
            Assert.Equal(82.5, vm.KalanBrut, 6);
            Assert.Equal(7.5, vm.KalanDara, 6);
            Assert.True(vm.Gecerli);
        }

        [Fact]
        public void PaletBozma_KalanYuvarlanmisAlinandanHesaplanir_ToplamKorunur()
        {
            var kasa = new BirimSecim { Ad = "KASA", Faktor = 1 };
            var vm = Bozma(3, "KASA", 100, 100.001, 0, kasa);
            vm.SeciliHedefBirim = kasa;
            vm.AlinanMiktar = 1;

            // The taken net is 100/3 rounded to three places, 33.333, and the remaining net is 100
            // − 33.333 = 66.667, so both sides add back to 100. Gross 100.001 likewise splits into
            // parts that sum to 100.001.
            Assert.Equal(33.333, vm.AlinanNet, 6);
            Assert.Equal(66.667, vm.KalanNet, 6);
            Assert.Equal(100, vm.AlinanNet + vm.KalanNet, 6);
            Assert.Equal(100.001, vm.AlinanBrut + vm.KalanBrut, 6);
        }

        [Fact]
        public void PaletBozma_AlinanSifirdanBuyukVeToplamiAsmamali()
        {
            var kasa = new BirimSecim { Ad = "KASA", Faktor = 1 };
            var vm = Bozma(4, "KASA", 40, 44, 4, kasa);

            // Hedef birim seçilmeden geçersiz; toplam 0 gösterilir.
            vm.AlinanMiktar = 1;
            Assert.False(vm.Gecerli);
            Assert.Equal(0, vm.ToplamHedef);

            vm.SeciliHedefBirim = kasa;
            vm.AlinanMiktar = 4;            // tamamı: kalan yok
            Assert.True(vm.Gecerli);
            Assert.Equal(0, vm.KalanMiktar, 6);
            Assert.Equal(0, vm.KalanNet, 6);

            // More than the total (4.01 of 4), zero or a negative amount is invalid.
            vm.AlinanMiktar = 4.01;
            Assert.False(vm.Gecerli);
            vm.AlinanMiktar = 0;
            Assert.False(vm.Gecerli);
            vm.AlinanMiktar = -1;
            Assert.False(vm.Gecerli);
            Assert.Equal(4, vm.KalanMiktar, 6);   // negatif giriş sıfır sayılır

            // Etiket seçimi kalkınca hedef birim ve hesaplar sıfırlanır.
            vm.SeciliEtiket = null;
            Assert.Null(vm.SeciliHedefBirim);
            // Birimler is emptied too, including the units the test added.
            Assert.Empty(vm.Birimler);
            Assert.Equal(0, vm.ToplamHedef);
            Assert.False(vm.Gecerli);
        }
    }
}
