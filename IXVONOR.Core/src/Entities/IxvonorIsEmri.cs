/*
 * A record keyed by IsEmriNo and linked to SiparisId, SiparisDetayId, StokId, MusteriId and
 * DepoId. It holds several quantities and weights, shipment-related flags and ids, and transfer
 * state.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorIsEmri : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public bool Aktif { get; set; }
        public string IsEmriNo { get; set; }
        public string UretimNoktasi { get; set; }
        public string PartiNo { get; set; }
        /// <summary>
        /// Non-nullable here, while IxvonorHareketler holds SiparisDetayId and IsEmriId as int?, so
        /// an unset value here reads 0 rather than null.
        /// </summary>
        public int SiparisId { get; set; }
        public int SiparisDetayId { get; set; }
        public int StokId { get; set; }
        /// <summary>
        /// Miktar, NormalMiktar and UretilenMiktar are separate stored values; nothing in the
        /// entity derives one from another.
        /// </summary>
        public double Miktar { get; set; }
        public int? BirimId { get; set; }
        public string BirimKodu { get; set; }
        public double NormalMiktar { get; set; }
        public double UretilenMiktar { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public int MusteriId { get; set; }
        public int? SezonId { get; set; }
        public int DepoId { get; set; }
        /// <summary>
        /// Both are nullable here, whereas IxvonorEntegrasyon has an int FabrikaKodu and
        /// IxvonorHareketler has an int Firmano.
        /// </summary>
        public int? FabrikaKodu { get; set; }
        public int? FirmaNo { get; set; }
        /// <summary>
        /// An int here, while IxvonorHareketler and IxvonorEntegrasyon hold the period as a
        /// string.
        /// </summary>
        public int? DonemNo { get; set; }
        public int IsEmriTipi { get; set; }
        public bool SevkiyatOnay { get; set; }
        public bool BeyannameOnay { get; set; }
        public bool YuklemeTamamlandimi { get; set; }
        public string BelgeNumarasi { get; set; }
        public int? LojistikFirmaId { get; set; }
        public int? PlakaId { get; set; }
        public int? SoforId { get; set; }
        public DateTime? SevkTarihi { get; set; }
        public bool Aktarildi { get; set; }
        public string LogoFisNo { get; set; }
    }
}
