/*
 * Stores one weight value (Agirlik) with an Aktif flag, plus the LogicalRef key and the creation
 * and update fields that IEntity and IAuditable require.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorSeleler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }

        public double Agirlik { get; set; }
        public bool Aktif { get; set; }

        /// <summary>
        /// NotMapped keeps DisplayText out of the table; N2 uses the current culture with two
        /// decimals, so 7.5 shows as 7.50.
        /// </summary>
        [NotMapped]
        public string DisplayText => Agirlik.ToString("N2");
    }
}
