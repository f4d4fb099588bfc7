/*
 * Stores one pallet weight (Agirlik) with an Aktif flag and the shared key and audit fields.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorTransPaletler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }

        public double Agirlik { get; set; }
        public bool Aktif { get; set; }

        /// <summary>
        /// NotMapped label; N2 uses the current culture with two decimals, so 7.5 shows as 7.50.
        /// </summary>
        [NotMapped]
        public string DisplayText => Agirlik.ToString("N2");
    }
}
