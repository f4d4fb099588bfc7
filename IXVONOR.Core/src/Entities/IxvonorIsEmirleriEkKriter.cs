/*
 * Stores one set of extra filter criteria for an order type, with separate text criteria for the
 * order warehouse, the stock and the customer, an active flag and audit fields. Two unmapped
 * properties turn the stored order type number into a name and a list label.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorIsEmirleriEkKriter : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        /// <summary>
        /// Stored as a plain int rather than the enum, so the name lookup casts each enum value to
        /// int to compare.
        /// </summary>
        public int SiparisTipi { get; set; }
        public string SiparisDepoEkKriter { get; set; }
        public string StokEkKriter { get; set; }
        public string MusteriEkKriter { get; set; }
        public bool Aktif { get; set; }

        [NotMapped]
        public string SiparisTipiAdi
        {
            get
            {
                // Fixed mapping of order type numbers to names; any other number shows as
                // "Bilinmiyor".
                switch (SiparisTipi)
                {
                    case (int)IXVONOR.Core.Enums.SiparisTipi.Stok: return "Stok";
                    case (int)IXVONOR.Core.Enums.SiparisTipi.Ihracat: return "İhracat";
                    case (int)IXVONOR.Core.Enums.SiparisTipi.Market: return "Market";
                    case (int)IXVONOR.Core.Enums.SiparisTipi.Hal: return "Hal";
                    default: return "Bilinmiyor";
                }
            }
        }

        /// <summary>
        /// Puts the raw number before the name, so an unmatched number N reads as "N - Bilinmiyor".
        /// </summary>
        [NotMapped]
        public string DisplayText => $"{SiparisTipi} - {SiparisTipiAdi}";
    }
}
