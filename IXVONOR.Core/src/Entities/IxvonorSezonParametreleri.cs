/*
 * Holds one season parameter row: a code, a NorveliaVeLogoEvrakTipi document type, four string
 * criteria fields (StokEkKriter, MusteriEkKriter, DepoEkKriter, UreticiEkKriter), an optional
 * season link and the Aktif and SeleNetHesabaDahil flags.
 */
using IXVONOR.Core.Enums;
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorSezonParametreleri : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }

        public string Kodu { get; set; }
        public NorveliaVeLogoEvrakTipi EvrakTipi { get; set; }

        // ── Kriter alanları ──
        public string StokEkKriter { get; set; }
        public string MusteriEkKriter { get; set; }
        public string DepoEkKriter { get; set; }
        public string UreticiEkKriter { get; set; }

        /// <summary>
        /// SezonId is nullable, so a row may have no season; Sezon is the IxvonorSezonlar object
        /// that goes with it when loaded.
        /// </summary>
        public int? SezonId { get; set; }

        public bool Aktif { get; set; }
        public bool SeleNetHesabaDahil { get; set; }

        /// <summary>
        /// Returns the enum member name, e.g. Fire for 24; an int with no member, such as 50, comes
        /// back as "50".
        /// </summary>
        [NotMapped]
        public string EvrakTipiAdi => EvrakTipi.ToString();

        public virtual IxvonorSezonlar Sezon { get; set; }
    }
}
