/*
 * Code-and-name lookup built like the region and quality lookups, with an optional season link and
 * an optional RenkId that has no navigation property here.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorCesitler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        public int? SezonId { get; set; }
        public bool Aktif { get; set; }
        public int? RenkId { get; set; }

        /// <summary>
        /// Only Kodu is shown; Adi does not appear in the list text.
        /// </summary>
        [NotMapped]
        public string DisplayText => Kodu;

        // Navigation Properties
        public virtual IxvonorSezonlar Sezon { get; set; }
    }
}
