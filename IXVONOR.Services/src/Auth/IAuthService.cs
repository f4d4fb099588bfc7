/*
 * Declares user authentication by name and password, lookup of a user's permission record by id
 * and a check for a single named permission, alongside a class of permission name constants.
 */
using IXVONOR.Core.Entities;

namespace IXVONOR.Services.Auth
{
    /// <summary>
    /// Authentication takes a user name and password, while the two permission methods identify the
    /// user by numeric id.
    /// </summary>
    public interface IAuthService
    {
        IxvonorKullanici Authenticate(string kullaniciAdi, string sifre);
        IxvonorYetki GetUserPermissions(int kullaniciId);
        /// <summary>
        /// permission is a plain string, so nothing at compile time ties it to the constants below,
        /// and a misspelt literal still compiles.
        /// </summary>
        bool IsAuthorized(int kullaniciId, string permission);
    }

    /// <summary>
    /// Every constant's value is identical to its field name. Renaming a field keeps the string
    /// passed to checks, while editing a value changes it. Because these are const, their values
    /// are copied into calling assemblies at compile time, so callers must be rebuilt after a value
    /// changes.
    /// </summary>
    public static class PermissionConstants
    {
        public const string Uretim = "Uretim";
        public const string HalUretim = "HalUretim";
        public const string MarketUretim = "MarketUretim";
        public const string IkinciKaliteUretim = "IkinciKaliteUretim";
        public const string HammaddeGiris = "HammaddeGiris";
        public const string HammaddeDokum = "HammaddeDokum";
        public const string CariSevkHal = "CariSevkHal";
        public const string CariSevkMarket = "CariSevkMarket";
        public const string CariSevkIkinciKalite = "CariSevkIkinciKalite";
        public const string HalGiris = "HalGiris";
        public const string PaletBozma = "PaletBozma";
        public const string AracYerlestirme = "AracYerlestirme";
        public const string Fire = "Fire";

        public const string SiparisOlustur = "SiparisOlustur";
        public const string IsEmriOlustur = "IsEmriOlustur";
        public const string SiparisPartileri = "SiparisPartileri";
        public const string Raporlar = "Raporlar";
        public const string Yonetici = "Yonetici";
        public const string KullaniciYonetimi = "KullaniciYonetimi";
        public const string YapayZeka = "YapayZeka";

        /// <summary>
        /// Values must stay unique, because IsAuthorized receives only the string and two constants
        /// sharing a text could not be told apart.
        /// </summary>
        public const string SerbestIsEmri="SerbestIsEmri";
        public const string IsEmriDegistir="IsEmriDegistir";
        public const string EtiketDuzeltme="EtiketDuzeltme";
        public const string EtiketGuncelleme="EtiketGuncelleme";
        public const string EtiketSilme="EtiketSilme";
        public const string HammaddeEnvanter="HammaddeEnvanter";
        public const string SerbestUretim="SerbestUretim";
        public const string SevkiyatHazirOnayi="SevkiyatHazirOnayi";
        public const string YuklemeRaporu="YuklemeRaporu";
        public const string BekleyenSiparisler="BekleyenSiparisler";
        public const string BitmisUrunGiris="BitmisUrunGiris";
        public const string BitmisUrunCikis="BitmisUrunCikis";
        public const string IadeGirisi="IadeGirisi";
        
        // FD Modülü
        public const string FdHammaddeGiris="FdHammaddeGiris";
        /// <summary>
        /// The FD heading above groups these names only in the source. At runtime they are plain
        /// strings like the rest, with no grouping visible to callers.
        /// </summary>
        public const string FdUretimSonrasiTransfer="FdUretimSonrasiTransfer";
        public const string FdPaketlemeSonrasiTransfer="FdPaketlemeSonrasiTransfer";
        public const string GunlukUretimRaporlari="GunlukUretimRaporlari";
        public const string UretimIzleme="UretimIzleme";
        public const string FdRaporlari="FdRaporlari";
        public const string LogRaporu="LogRaporu";
        public const string GecikenSiparisler="GecikenSiparisler";
        public const string VardiyaRaporu="VardiyaRaporu";
        public const string PartiIzlenebilirlik="PartiIzlenebilirlik";
        public const string UretimOzetiRaporu="UretimOzetiRaporu";
        public const string KirilimRaporu="KirilimRaporu";
        public const string MusteriOzetiRaporu="MusteriOzetiRaporu";
        public const string HareketDokumuRaporu="HareketDokumuRaporu";
        public const string HammaddeVerimRaporu="HammaddeVerimRaporu";
        public const string MustahsilRaporu="MustahsilRaporu";
        public const string IptalEtiketRaporu="IptalEtiketRaporu";
        public const string SahaMustahsil="SahaMustahsil";
        public const string StokRaporu="StokRaporu";
        public const string SilinenLogoEtiket="SilinenLogoEtiket";
        public const string DuzeltilenLogoEtiket="DuzeltilenLogoEtiket";
        public const string LogoHataRehberi="LogoHataRehberi";
        /// <summary>
        /// This class offers no way to enumerate its constants, so a new permission exists only as
        /// the constant added here.
        /// </summary>
        public const string EtiketLogoDuzenle="EtiketLogoDuzenle";
    }
}
