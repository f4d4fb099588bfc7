/*
 * Holds two plain data records: an entry that renders as its Kodu and Unvan joined by a dash, and
 * a record whose remaining quantity and type label are derived from its stored fields rather than
 * set.
 */
using System;

namespace IXVONOR.WPF.ViewModels
{
    public class LojistikFirmaItem
    {
        public int LogicalRef { get; set; }
        public string Kodu { get; set; }
        public string Unvan { get; set; }

        public string DisplayText => $"{Kodu} - {Unvan}";

        /// <summary>
        /// Returning DisplayText here means anything that shows the object through ToString gets
        /// the same text.
        /// </summary>
        public override string ToString() => DisplayText;
    }

    public class AktarIsEmriDto
    {
        public int IsEmriId { get; set; }
        public string IsEmriNo { get; set; }
        public int SiparisId { get; set; }
        public int SiparisDetayId { get; set; }
        
        public int IsEmriTipi { get; set; } 
        
        public int MusteriId { get; set; }
        public int StokId { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string MusteriAdi { get; set; }
        public string SiparisNo { get; set; }
        public string PartiNo { get; set; }
        public double Miktar { get; set; }
        public double UretilenMiktar { get; set; }
        /// <summary>
        /// Clamped at zero: Miktar 10 with UretilenMiktar 12 gives 0 rather than -2.
        /// </summary>
        public double KalanMiktar => Math.Max(0, Miktar - UretilenMiktar);
        public string BirimKodu { get; set; }

        public string IsEmriTipiAdi
        {
            get
            {
                // Only 3 gets the market label; every other value, including 0, falls to the
                // default label.
                switch (IsEmriTipi)
                {
                    case 3: return "Market Üretim (LOGO Market)";
                    default: return "İş Emri Üretim (Siparişe Bağlı)";
                }
            }
        }
    }
}
