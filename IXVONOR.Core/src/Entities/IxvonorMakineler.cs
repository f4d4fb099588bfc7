/*
 * Audited code-and-name lookup with an active flag and, unlike IxvonorBolgeler, no season link.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorMakineler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        public bool Aktif { get; set; }

        /// <summary>
        /// Only Kodu is shown; a null Kodu gives null display text.
        /// </summary>
        [NotMapped]
        public string DisplayText => Kodu;
    }
}
