/*
 * Audited record pairing a KioskNumarasi with a ComPortNumarasi string and an active flag.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorKiosklar : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public int KioskNumarasi { get; set; }
        /// <summary>
        /// A string, so the entity places no numeric constraint on the port value.
        /// </summary>
        public string ComPortNumarasi { get; set; }
        public bool Aktif { get; set; }
    }
}
