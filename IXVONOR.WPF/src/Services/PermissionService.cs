/*
 * Answers whether the signed-in user holds a named permission, reading the current session from
 * CurrentUserSession. The checks run in a fixed order. An unauthenticated session is denied, and
 * an administrator is allowed for any key, even one not listed. A missing permission set is
 * denied. Otherwise the key is mapped to a single flag of the permission set.
 */
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.Services
{
    public static class PermissionService
    {
        public static bool HasPermission(string permission)
        {
            // Checked first, so nothing, not even admin status, is granted without an
            // authenticated session.
            if (!CurrentUserSession.IsAuthenticated) return false;
            if (CurrentUserSession.IsAdmin) return true;

            var yetkiler = CurrentUserSession.Permissions;
            if (yetkiler == null) return false;

            // Keys match exactly and are case-sensitive. An unknown or misspelled key falls to
            // default and is denied for every non-admin, so a new permission needs its own case
            // here.
            switch (permission)
            {
                case "HammaddeGiris": return yetkiler.HammaddeGiris;
                case "HammaddeDokum": return yetkiler.HammaddeDokum;
                case "CariSevkIkinciKalite": return yetkiler.CariSevkIkinciKalite;
                case "IkinciKaliteUretim": return yetkiler.IkinciKaliteUretim;
                case "HalGiris": return yetkiler.HalGiris;
                case "PaletBozma": return yetkiler.PaletBozma;
                case "Uretim": return yetkiler.Uretim;
                case "HalUretim": return yetkiler.HalUretim;
                case "Fire": return yetkiler.Fire;
                case "AracYerlestirme": return yetkiler.AracYerlestirme;
                case "CariSevkMarket": return yetkiler.CariSevkMarket;
                case "MarketUretim": return yetkiler.MarketUretim;
                case "CariSevkHal": return yetkiler.CariSevkHal;
                case "Raporlar": return yetkiler.Raporlar;
                case "YapayZeka": return yetkiler.YapayZeka;
                case "SiparisOlustur": return yetkiler.SiparisOlustur;
                case "IsEmriOlustur": return yetkiler.IsEmriOlustur;
                // User management and system settings share one flag: both keys return Yonetici,
                // so they cannot be granted separately.
                case "KullaniciYonetimi": return yetkiler.Yonetici;
                case "SistemAyarlari": return yetkiler.Yonetici;
                case "SiparisPartileri": return yetkiler.SiparisPartileri;
                case "SerbestIsEmri": return yetkiler.SerbestIsEmri;
                case "IsEmriDegistir": return yetkiler.IsEmriDegistir;
                case "EtiketDuzeltme": return yetkiler.EtiketDuzeltme;
                case "EtiketGuncelleme": return yetkiler.EtiketGuncelleme;
                case "EtiketSilme": return yetkiler.EtiketSilme;
                case "HammaddeEnvanter": return yetkiler.HammaddeEnvanter;
                case "SerbestUretim": return yetkiler.SerbestUretim;
                case "SevkiyatHazirOnayi": return yetkiler.SevkiyatHazirOnayi;
                case "YuklemeRaporu": return yetkiler.YuklemeRaporu;
                case "BekleyenSiparisler": return yetkiler.BekleyenSiparisler;
                case "BitmisUrunGiris": return yetkiler.BitmisUrunGiris;
                case "BitmisUrunCikis": return yetkiler.BitmisUrunCikis;
                case "IadeGirisi": return yetkiler.IadeGirisi;
                case "FdHammaddeGiris": return yetkiler.FdHammaddeGiris;
                case "FdUretimSonrasiTransfer": return yetkiler.FdUretimSonrasiTransfer;
                case "FdPaketlemeSonrasiTransfer": return yetkiler.FdPaketlemeSonrasiTransfer;
                case "GunlukUretimRaporlari": return yetkiler.GunlukUretimRaporlari;
                case "UretimIzleme": return yetkiler.UretimIzleme;
                case "FdRaporlari": return yetkiler.FdRaporlari;
                case "LogRaporu": return yetkiler.LogRaporu;
                case "GecikenSiparisler": return yetkiler.GecikenSiparisler;
                case "VardiyaRaporu": return yetkiler.VardiyaRaporu;
                case "PartiIzlenebilirlik": return yetkiler.PartiIzlenebilirlik;
                case "UretimOzetiRaporu": return yetkiler.UretimOzetiRaporu;
                case "KirilimRaporu": return yetkiler.KirilimRaporu;
                case "MusteriOzetiRaporu": return yetkiler.MusteriOzetiRaporu;
                case "HareketDokumuRaporu": return yetkiler.HareketDokumuRaporu;
                case "HammaddeVerimRaporu": return yetkiler.HammaddeVerimRaporu;
                case "MustahsilRaporu": return yetkiler.MustahsilRaporu;
                case "IptalEtiketRaporu": return yetkiler.IptalEtiketRaporu;
                case "SahaMustahsil": return yetkiler.SahaMustahsil;
                case "StokRaporu": return yetkiler.StokRaporu;
                case "SilinenLogoEtiket": return yetkiler.SilinenLogoEtiket;
                case "EtiketLogoDuzenle": return yetkiler.EtiketLogoDuzenle;
                default: return false;
            }
        }
    }
}
