/*
 * Flat record with no behaviour that carries one label row: HareketId, EtiketNumarasi as a long,
 * StokId, Miktar with its Birim, NetAgirlik, BrutAgirlik and Dara as doubles, and text fields from
 * EvrakTipiAdi to MusteriUnvan.
 */
using System;

namespace IXVONOR.WPF.ViewModels
{
    public class BozulabilirEtiket
    {
        public int HareketId { get; set; }
        public long EtiketNumarasi { get; set; }
        /// <summary>
        /// Nullable, so a row without a date holds null rather than a default DateTime.
        /// </summary>
        public DateTime? Tarih { get; set; }
        public int StokId { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        public string EvrakTipiAdi { get; set; }
        public string Sezon { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string Parti { get; set; }
        public string Bolge { get; set; }
        public string Kalite { get; set; }
        public string Cesit { get; set; }
        public string Uretici { get; set; }
        public string GgnLot { get; set; }
        public string Depo { get; set; }
        /// <summary>
        /// Nullable, so a row need not carry a customer id.
        /// </summary>
        public int? MusteriId { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
    }
}
