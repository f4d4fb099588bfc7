/*
 * Stores a batch code (PartiKodu) linked to an order by SiparisId, with an Aktif flag and the
 * shared key and audit fields.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorSiparisPartiler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public int SiparisId { get; set; }
        public string PartiKodu { get; set; }
        public bool Aktif { get; set; }

        /// <summary>
        /// SiparisNo is not stored; it stays null unless the loading code sets it for display.
        /// </summary>
        [NotMapped]
        public string SiparisNo { get; set; }
    }
}
