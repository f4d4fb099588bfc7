/*
 * Drives PermissionService.HasPermission through the static CurrentUserSession. Oturumda swaps in
 * a user and a permission record, runs one check, and restores both. The first test covers a
 * missing user, an admin record and a missing record. The second test sets each listed flag by
 * reflection and expects that name to pass, then expects it to fail with no flags set. It also
 * checks the admin-only names and a case mismatch.
 */
using System;
using IXVONOR.Core.Entities;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Services;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// PermissionService'in kararı (menü ve ekranların sorduğu yetki adları). CurrentUserSession
    /// statik olduğu için oturumu değiştiren öteki testlerle aynı koleksiyonda, sırayla koşar.
    /// </summary>
    [Collection("CurrentUserSession")]
    public class GirisVeYetkiTests
    {
        // Menünün (MainWindowViewModel, KIOSK) ve ekranların HasPermission'a verdiği, aynı adlı bayrağı olan adlar.
        private static readonly string[] ProgramdakiAdlar =
        {
            "SiparisPartileri", "HammaddeGiris", "HammaddeDokum", "Uretim", "HalUretim", "Fire", "PaletBozma",
            "AracYerlestirme", "CariSevkIkinciKalite", "CariSevkMarket", "CariSevkHal", "BekleyenSiparisler",
            "GunlukUretimRaporlari", "UretimIzleme", "Raporlar", "YuklemeRaporu", "HammaddeEnvanter", "FdRaporlari",
            "LogRaporu", "YapayZeka", "IsEmriOlustur", "SiparisOlustur", "SerbestIsEmri", "IsEmriDegistir",
            "EtiketDuzeltme", "EtiketGuncelleme", "EtiketSilme", "EtiketLogoDuzenle", "SerbestUretim",
            "IkinciKaliteUretim", "MarketUretim", "SevkiyatHazirOnayi", "BitmisUrunGiris", "BitmisUrunCikis",
            "IadeGirisi", "FdHammaddeGiris", "FdUretimSonrasiTransfer", "FdPaketlemeSonrasiTransfer"
        };

        /// <summary>
        /// Saves the user and permissions together and puts them back in finally, so a failing
        /// assertion does not leave its session to the next test.
        /// </summary>
        private static void Oturumda(IxvonorKullanici kullanici, IxvonorYetki yetki, Action test)
        {
            var (u, p) = (CurrentUserSession.User, CurrentUserSession.Permissions);
            CurrentUserSession.User = kullanici;
            CurrentUserSession.Permissions = yetki;
            try { test(); }
            finally { CurrentUserSession.User = u; CurrentUserSession.Permissions = p; }
        }

        [Fact]
        public void Yetki_OturumsuzReddedilir_YoneticiHerSeyeErisir_YetkiKaydiYoksaReddedilir()
        {
            var yonetici = new IxvonorYetki { Yonetici = true };
            // Without a user the answer is false even though the record has Yonetici set.
            Oturumda(null, yonetici, () => Assert.False(PermissionService.HasPermission("Raporlar")));
            Oturumda(new IxvonorKullanici { KullaniciAdi = "mirolia" }, yonetici, () =>
            {
                Assert.True(PermissionService.HasPermission("KullaniciYonetimi"));
                // With Yonetici set, even a name that matches no flag is granted.
                Assert.True(PermissionService.HasPermission("TanimsizAd"));
            });
            // A null permission record denies every name for a signed-in user.
            Oturumda(new IxvonorKullanici { KullaniciAdi = "operator" }, null,
                () => Assert.False(PermissionService.HasPermission("Uretim")));
        }

        [Fact]
        public void Yetki_ProgramdakiHerAdKendiBayraginaCozulur_YanlisYazimReddedilir()
        {
            var kullanici = new IxvonorKullanici { KullaniciAdi = "operator" };
            foreach (var ad in ProgramdakiAdlar)
            {
                var yetki = new IxvonorYetki();
                // GetProperty returns null for a name with no public property, so a listed name
                // that IxvonorYetki lacks fails here with a NullReferenceException.
                typeof(IxvonorYetki).GetProperty(ad).SetValue(yetki, true);
                Oturumda(kullanici, yetki, () => Assert.True(PermissionService.HasPermission(ad), ad));
                // With no flag set the same name must be denied; the two checks together show that
                // the name reads its own flag.
                Oturumda(kullanici, new IxvonorYetki(), () => Assert.False(PermissionService.HasPermission(ad), ad));
            }

            // Kullanıcı yönetimi ve sistem ayarları Yonetici bayrağına bağlıdır; büyük/küçük harf eşleşmez.
            Oturumda(kullanici, new IxvonorYetki { Uretim = true, Raporlar = true }, () =>
            {
                Assert.False(PermissionService.HasPermission("KullaniciYonetimi"));
                Assert.False(PermissionService.HasPermission("SistemAyarlari"));
                // Lower-case "uretim" is denied while Uretim is set, so names are matched
                // case-sensitively.
                Assert.False(PermissionService.HasPermission("uretim"));
            });
        }
    }
}
