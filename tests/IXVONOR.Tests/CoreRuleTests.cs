/*
 * Checks the core validators and helper rules by asserting exact error counts, computed weights
 * and the classification strings of the LOGO error guide. Each validator runs on a fully filled
 * entity and on an empty one, so the counts fix how many fields it requires. The helper tests fix
 * the net-weight arithmetic, the trim-and-uppercase rule, how error texts map to a responsible
 * party and category, how records are ordered and summarised, and when a connection problem counts
 * as resolved.
 */
using System;
using System.Linq;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Helpers;
using IXVONOR.Core.Validation;
using Xunit;

namespace IXVONOR.Tests
{
    public class ValidatorTests
    {
        [Fact]
        public void Hareket_GecerliKayitGecer_EksikAlanlarReddedilir()
        {
            var v = new HareketValidator();
            var h = new IxvonorHareketler
            {
                EtiketNumarasi = 1, Tarih = DateTime.Today, StokId = 1, DepoId = 1, Miktar = 0,
                EvrakTipi = (IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi)12, BirimId = 1, EntegrasyonId = 1, KioskId = 1
            };
            Assert.True(v.Validate(h).IsValid);
            // The valid record sets nine fields. An entity with none of them and a negative
            // quantity gives nine errors, while Miktar 0 above passes. Validate(null) returns an
            // invalid result rather than throwing.
            Assert.Equal(9, v.Validate(new IxvonorHareketler { Miktar = -1 }).Errors.Count);
            Assert.False(v.Validate(null).IsValid);
        }

        [Fact]
        public void Kullanici_AdVeParolaKurallari()
        {
            var v = new KullaniciValidator();
            Assert.True(v.Validate(new IxvonorKullanici { AdiSoyadi = "Ali Veli", KullaniciAdi = "ali", Sifre = "123456" }).IsValid);
            // Three errors: the two-letter name, the 51-character user name and the five-digit
            // password each break one rule.
            var r = v.Validate(new IxvonorKullanici { AdiSoyadi = "Al", KullaniciAdi = new string('a', 51), Sifre = "12345" });
            Assert.Equal(3, r.Errors.Count);
            Assert.Contains("Şifre boş olamaz", v.Validate(new IxvonorKullanici { AdiSoyadi = "", KullaniciAdi = "" }).Errors);
            // With the policy flag on, seven characters fail and eight pass.
            Assert.False(PasswordPolicyValidator.Validate("1234567", true).IsValid);
            Assert.True(PasswordPolicyValidator.Validate("12345678", true).IsValid);
        }

        [Fact]
        public void Siparis_MasterDetayVeYetki_ZorunluAlanlar()
        {
            // An empty master breaks exactly the five rules whose fields are set in the valid
            // master below.
            Assert.Equal(5, new SiparisMasterValidator().Validate(new IxvonorSiparisMaster()).Errors.Count);
            Assert.True(new SiparisMasterValidator().Validate(new IxvonorSiparisMaster
            { EntegrasyonId = 1, Tarih = DateTime.Today, TeslimTarihi = DateTime.Today, MusteriId = 1, DepoId = 1 }).IsValid);
            Assert.Equal(3, new SiparisDetayValidator().Validate(new IxvonorSiparisDetay()).Errors.Count);
            Assert.False(new YetkiValidator().Validate(new IxvonorYetki()).IsValid);
            Assert.True(new YetkiValidator().Validate(new IxvonorYetki { KullaniciId = 3 }).IsValid);
        }
    }

    public class CoreHelperTests
    {
        [Fact]
        public void NetAgirlik_DaraSelePaletVeTranspaletDusulur_BrutGeriVerir()
        {
            Assert.Equal(6, NetAgirlikHesabi.ToplamDara(10, 0.3, 2), 6);
            // The expected net is 469 = 500 − 6 (the tare for 10, 0.3 and 2) − 20 − 5. Brut adds
            // the same amounts back to give 500.
            var net = NetAgirlikHesabi.Net(500, 10, 0.3, 2, 20, 5);
            Assert.Equal(469, net, 6);
            Assert.Equal(500, NetAgirlikHesabi.Brut(net, 10, 0.3, 2, 20, 5), 6);
        }

        [Fact]
        public void MetinYardimcisi_KirparVeBuyutur_BosuDegistirmez()
        {
            Assert.Equal("ELMA", MetinYardimcisi.BuyukHarf("  elma "));
            Assert.Null(MetinYardimcisi.BuyukHarf(null));
            // Whitespace-only text comes back unchanged, not trimmed to empty.
            Assert.Equal("  ", MetinYardimcisi.BuyukHarf("  "));
        }

        /// <summary>
        /// Builds a context with a stock card present and, unless overridden, stock code 152.01.001
        /// and name ELMA.
        /// </summary>
        private static LogoHataBaglami Baglam(string hata, string stokKodu = "152.01.001", string stokAdi = "ELMA") =>
            new LogoHataBaglami { EvrakTipi = 15, EtiketNumarasi = 42, Hata = hata, StokKodu = stokKodu, StokAdi = stokAdi, StokKartiVar = true };

        [Fact]
        public void LogoHataRehberi_HataMetnineGoreSorumluVeKategori()
        {
            Assert.Equal("Market Üretim", LogoHataRehberi.EvrakTipiAdi(15));
            Assert.Equal("Tip 99", LogoHataRehberi.EvrakTipiAdi(99));
            Assert.Equal("IXVONOR", LogoHataRehberi.Olustur(Baglam("Hareket bulunamadı")).SorumluKodu);
            Assert.Equal("Araç yükleme irsaliye grubu çözülemedi", LogoHataRehberi.Olustur(Baglam("İrsaliye grubunda hareket bulunamadı")).Kategori);
            Assert.Equal("YAZILIM", LogoHataRehberi.Olustur(Baglam("Aktif aktarım ayarı yok")).SorumluKodu);
            // The same message "Hammadde belirlenemedi" is assigned by stock context. An empty
            // stock name gives IKISI, code 150.01.003 gives IXVONOR, and the default stock gives
            // LOGO.
            Assert.Equal("IKISI", LogoHataRehberi.Olustur(Baglam("Hammadde belirlenemedi", stokAdi: "")).SorumluKodu);
            Assert.Equal("IXVONOR", LogoHataRehberi.Olustur(Baglam("Hammadde belirlenemedi", "150.01.003")).SorumluKodu);
            Assert.Equal("LOGO", LogoHataRehberi.Olustur(Baglam("Hammadde belirlenemedi")).SorumluKodu);
            // A null error text falls into the "Tanımlanmamış hata" category, while a null context
            // throws.
            Assert.Equal("Tanımlanmamış hata", LogoHataRehberi.Olustur(Baglam(null)).Kategori);
            Assert.Throws<ArgumentNullException>(() => LogoHataRehberi.Olustur(null));
        }

        [Fact]
        public void LogoHataRehberi_SiralamaOzetVeBaglanti()
        {
            // Labels are 10 − i, so the records are Hareket 10, Hammadde 9 and Hareket 8.
            var kayitlar = new[] { "Hareket bulunamadı", "Hammadde belirlenemedi", "Hareket bulunamadı" }
                .Select((h, i) => { var b = Baglam(h); b.EtiketNumarasi = 10 - i; return LogoHataRehberi.Olustur(b); }).ToList();
            var sirali = LogoHataRehberi.Sirala(kayitlar);
            Assert.Equal("LOGO", sirali[0].SorumluKodu);
            // Sirala puts the LOGO record first, then the two IXVONOR records in ascending label
            // order (8, 10). The summary groups them into two categories and lists the Hareket
            // labels as "8, 10".
            Assert.Equal(new long[] { 8, 10 }, sirali.Skip(1).Select(k => k.Etiket));
            var ozet = LogoHataRehberi.KategoriOzeti(kayitlar);
            Assert.Equal(2, ozet.Count);
            Assert.Equal("8, 10", ozet[1].OrnekEtiketler);

            // Count 0 with no times gives no guide. With count 2, an end time one minute after the
            // start is resolved, while equal times are not.
            Assert.Null(LogoHataRehberi.BaglantiRehberi(0, null, null, null));
            var t = new DateTime(2026, 1, 1, 10, 0, 0);
            Assert.True(LogoHataRehberi.BaglantiRehberi(2, t, t.AddMinutes(1), "x").Cozuldu);
            Assert.False(LogoHataRehberi.BaglantiRehberi(2, t, t, "x").Cozuldu);
        }
    }
}
