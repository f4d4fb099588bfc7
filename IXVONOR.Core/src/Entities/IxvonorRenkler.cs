/*
 * Audited record holding just a Kodu, an optional season link and an active flag. Unlike the other
 * season-linked lookups, it has no Adi and no DisplayText.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorRenkler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public string Kodu { get; set; }
        public int? SezonId { get; set; }
        public bool Aktif { get; set; }

        // Navigation Properties
        public virtual IxvonorSezonlar Sezon { get; set; }
    }
}
