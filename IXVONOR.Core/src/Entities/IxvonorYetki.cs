/*
 * Holds one user's permission set: the user id, a Yonetici flag and a long list of named bool
 * permissions. KullaniciAdi is not stored and serves only as a display value filled from outside
 * the entity.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorYetki : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }

        /// <summary>
        /// KullaniciId is a plain int with no navigation property here, so the matching name has to
        /// be set into KullaniciAdi by the loading code.
        /// </summary>
        public int KullaniciId { get; set; }
        [NotMapped]
        public string KullaniciAdi { get; set; }

        /// <summary>
        /// Every bool defaults to false, so a newly created IxvonorYetki grants nothing until its
        /// flags are set; this class does not make Yonetici imply any other flag.
        /// </summary>
        public bool Yonetici { get; set; }
        /// <summary>
        /// Many flag names match NorveliaVeLogoEvrakTipi members, such as HammaddeGiris, PaletBozma
        /// and Fire, but this class makes no link between them.
        /// </summary>
        public bool HammaddeGiris { get; set; }
        public bool HammaddeDokum { get; set; }
        public bool CariSevkIkinciKalite { get; set; }
        public bool IkinciKaliteUretim { get; set; }
        public bool HalGiris { get; set; }
        public bool PaletBozma { get; set; }
        public bool Uretim { get; set; }
        public bool HalUretim { get; set; }
        public bool Fire { get; set; }
        public bool AracYerlestirme { get; set; }
        public bool CariSevkMarket { get; set; }
        public bool MarketUretim { get; set; }
        public bool CariSevkHal { get; set; }
        public bool Raporlar { get; set; }
        public bool YapayZeka { get; set; }
        public bool SiparisOlustur { get; set; }
        public bool IsEmriOlustur { get; set; }
        public bool SiparisPartileri { get; set; }
        public bool SerbestIsEmri { get; set; }
        public bool IsEmriDegistir { get; set; }
        public bool EtiketDuzeltme { get; set; }
        public bool EtiketGuncelleme { get; set; }
        public bool EtiketSilme { get; set; }
        public bool HammaddeEnvanter { get; set; }
        public bool SerbestUretim { get; set; }
        public bool SevkiyatHazirOnayi { get; set; }
        public bool YuklemeRaporu { get; set; }
        public bool BekleyenSiparisler { get; set; }
        public bool BitmisUrunGiris { get; set; }
        public bool BitmisUrunCikis { get; set; }
        public bool IadeGirisi { get; set; }
        public bool FdHammaddeGiris { get; set; }
        public bool FdUretimSonrasiTransfer { get; set; }
        public bool FdPaketlemeSonrasiTransfer { get; set; }
        public bool GunlukUretimRaporlari { get; set; }
        public bool UretimIzleme { get; set; }
        public bool FdRaporlari { get; set; }
        public bool LogRaporu { get; set; }
        public bool GecikenSiparisler { get; set; }
        public bool VardiyaRaporu { get; set; }
        public bool PartiIzlenebilirlik { get; set; }
        public bool UretimOzetiRaporu { get; set; }
        public bool KirilimRaporu { get; set; }
        public bool MusteriOzetiRaporu { get; set; }
        public bool HareketDokumuRaporu { get; set; }
        public bool HammaddeVerimRaporu { get; set; }
        public bool MustahsilRaporu { get; set; }
        public bool IptalEtiketRaporu { get; set; }
        public bool SahaMustahsil { get; set; }
        public bool StokRaporu { get; set; }
        public bool SilinenLogoEtiket { get; set; }
        public bool DuzeltilenLogoEtiket { get; set; }
        public bool LogoHataRehberi { get; set; }
        public bool EtiketLogoDuzenle { get; set; }
    }
}
