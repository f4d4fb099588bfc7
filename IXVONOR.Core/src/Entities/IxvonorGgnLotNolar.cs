/*
 * Audited lookup pairing a Kodu and Aciklama with a MusteriKodu and Unvan, under an active flag.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorGgnLotNolar : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public string Kodu { get; set; }
        public string Aciklama { get; set; }
        public string MusteriKodu { get; set; }
        public string Unvan { get; set; }
        public bool Aktif { get; set; }

        /// <summary>
        /// Concatenation treats null as empty, so Kodu "A1" with no Aciklama gives "A1 - ".
        /// </summary>
        [NotMapped]
        public string DisplayText => Kodu + " - " + Aciklama;
    }
}
