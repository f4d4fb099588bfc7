/*
 * Audited record holding a Kodu and Aciklama under a LojistikId, with an unmapped
 * LojistikFirmaKodu that callers set for display.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorPlakalar : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        /// <summary>
        /// A plain int with no navigation property here, so the related record has to be loaded
        /// separately.
        /// </summary>
        public int LojistikId { get; set; }
        public string Kodu { get; set; }
        public string Aciklama { get; set; }
        public bool Aktif { get; set; }

        [NotMapped]
        public string LojistikFirmaKodu { get; set; }

        [NotMapped]
        public string DisplayText => Kodu;
    }
}
