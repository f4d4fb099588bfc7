/*
 * A property bag with no behaviour: an integer id, strings, two nullable dates, doubles for
 * quantities and totals, and an integer count, all freely settable.
 */
using System;

namespace IXVONOR.WPF.ViewModels
{
    public class YuklemeRaporSatiri
    {
        public int IsEmriId { get; set; }
        public string IsEmriNo { get; set; }
        /// <summary>
        /// Tarih and SevkTarihi are nullable, so a row may carry neither date; unset numeric
        /// properties stay 0.
        /// </summary>
        public DateTime? Tarih { get; set; }
        public DateTime? SevkTarihi { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriAdi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string SiparisNo { get; set; }
        public string Parti { get; set; }
        public double Planlanan { get; set; }
        public double Uretilen { get; set; }
        public int PaletSayisi { get; set; }
        public double ToplamNet { get; set; }
        public double ToplamBrut { get; set; }
        public string LojistikFirma { get; set; }
        public string Plaka { get; set; }
        public string Sofor { get; set; }
    }
}
