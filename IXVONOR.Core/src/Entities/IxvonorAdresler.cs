/*
 * Stores a Code and an active flag under a DepoId, with audit fields. The unmapped depot values
 * are not stored, so callers must fill them before DisplayText is useful.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorAdresler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public int DepoId { get; set; }
        public string Code { get; set; }
        public bool Aktif { get; set; }

        [NotMapped]
        public string DepoKodu { get; set; }

        [NotMapped]
        public int DepoNo { get; set; }

        [NotMapped]
        public string DepoAdi { get; set; }

        /// <summary>
        /// Example: DepoNo 3 and DepoAdi "Ana" give "3 - Ana". If neither is set the text reads "0
        /// - ", because DepoNo defaults to 0 and a null DepoAdi formats as empty.
        /// </summary>
        [NotMapped]
        public string DisplayText => string.Format("{0} - {1}", DepoNo, DepoAdi);
    }
}
