/*
 * Audited record assigning a PartiKodu to a StokId under an EntegrasyonId, with an unmapped stock
 * code and name that callers fill for display.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorPartiler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public int EntegrasyonId { get; set; }
        public int StokId { get; set; }
        public string PartiKodu { get; set; }
        public string Aciklama { get; set; }
        public bool Aktif { get; set; }

        [NotMapped]
        public string StokKodu { get; set; }

        [NotMapped]
        public string StokAdi { get; set; }

        [NotMapped]
        public string DisplayText => PartiKodu;

        /// <summary>
        /// Returns PartiKodu, or an empty string when it is null, so ToString never returns null,
        /// unlike DisplayText.
        /// </summary>
        public override string ToString()
        {
            return PartiKodu ?? "";
        }
    }
}
