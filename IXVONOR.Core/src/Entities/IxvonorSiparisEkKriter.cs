/*
 * Links an order type, kept as a plain int, to three string criteria fields and derives readable
 * labels from that int for lists.
 */
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorSiparisEkKriter : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }

        public int SiparisTipi { get; set; }          // 0=Stok, 1=İhracat, 2=Market, 3=Hal
        public string SiparisDepoEkKriter { get; set; }
        public string StokEkKriter { get; set; }
        public string MusteriEkKriter { get; set; }
        public bool Aktif { get; set; }

        [NotMapped]
        public string SiparisTipiAdi
        {
            get
            {
                // The int field is compared with SiparisTipi enum values cast to int, so only 0 to
                // 3 get a name and any other number yields "Bilinmiyor".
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
        /// Example: SiparisTipi 2 gives "2 - Market", and 9 gives "9 - Bilinmiyor".
        /// </summary>
        [NotMapped]
        public string DisplayText => $"{SiparisTipi} - {SiparisTipiAdi}";
    }
}
