/*
 * Represents one order line: the parent order through SiparisId, a stock item, a double quantity,
 * optional unit and batch ids, a note, and the Aktarildi and Aktif flags.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorSiparisDetay : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }

        public int SiparisId { get; set; }
        public int StokId { get; set; }
        public double Miktar { get; set; }
        public int? BirimId { get; set; }
        public int? PartiId { get; set; }
        public string Aciklama { get; set; }
        public bool Aktarildi { get; set; }
        public bool Aktif { get; set; }
        public int? LogoLogicalRef { get; set; }
        /// <summary>
        /// StokKodu, StokAdi and BirimKodu are not stored; they stay null unless the loading code
        /// fills them for display.
        /// </summary>
        [NotMapped]
        public string StokKodu { get; set; }
        [NotMapped]
        public string StokAdi { get; set; }
        [NotMapped]
        public string BirimKodu { get; set; }
    }
}
