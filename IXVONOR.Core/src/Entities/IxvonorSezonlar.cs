/*
 * Defines a season with a code, a name and Aktif and Gorunsun flags, beside the shared key and
 * audit fields.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorSezonlar : IEntity, IAuditable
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
        /// Gorunsun starts true, so a newly built season counts as visible until it is set to
        /// false.
        /// </summary>
        public bool Gorunsun { get; set; } = true;
    }
}
