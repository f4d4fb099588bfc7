/*
 * Audited record holding FirmaId, DonemNo, FabrikaKodu, Bolum and FirmaCariKodu under an active
 * flag.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorEntegrasyon : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public int FirmaId { get; set; }
        /// <summary>
        /// Held as a string, while IxvonorIsEmri keeps DonemNo as int?, so comparing the two needs
        /// a conversion.
        /// </summary>
        public string DonemNo { get; set; }
        public int FabrikaKodu { get; set; }
        public int Bolum { get; set; }
        public bool Aktif { get; set; }
        public string FirmaCariKodu { get; set; }
    }
}
