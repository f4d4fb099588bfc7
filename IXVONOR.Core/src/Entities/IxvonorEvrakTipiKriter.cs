/*
 * Audited record that attaches three extra criteria strings to a document type number and turns
 * that number into an enum member name for display.
 */
using IXVONOR.Core.Enums;
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    public class IxvonorEvrakTipiKriter : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        /// <summary>
        /// A plain int, so it can hold values outside NorveliaVeLogoEvrakTipi; GetEvrakTipiAdi
        /// handles those values.
        /// </summary>
        public int EvrakTipi { get; set; }
        public string DepoEkKriter { get; set; }
        public string StokEkKriter { get; set; }
        public string MusteriEkKriter { get; set; }
        public bool Aktif { get; set; }

        [NotMapped]
        public string EvrakTipiAdi
        {
            get
            {
                return GetEvrakTipiAdi(EvrakTipi);
            }
        }

        [NotMapped]
        public string DisplayText => string.Format("{0} - {1}", EvrakTipi, EvrakTipiAdi);

        private string GetEvrakTipiAdi(int evrakTipi)
        {
            // Without this check, casting an unnamed value and calling ToString would return the
            // number itself instead of Bilinmiyor.
            if (Enum.IsDefined(typeof(NorveliaVeLogoEvrakTipi), evrakTipi))
                return ((NorveliaVeLogoEvrakTipi)evrakTipi).ToString();
            return "Bilinmiyor";
        }
    }
}
