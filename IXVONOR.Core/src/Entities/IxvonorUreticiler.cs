/*
 * Defines a producer with a name, a MusteriKodu string, an Aktif flag and the shared LogicalRef
 * key and audit fields.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorUreticiler : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }

        public string Adi { get; set; }
        public string MusteriKodu { get; set; }
        public bool Aktif { get; set; }
    }
}
