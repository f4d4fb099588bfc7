/*
 * Holds one report row as plain settable properties with no checks. The only derived value is the
 * customer display text, which is read from the customer code and title.
 */
using System;

namespace IXVONOR.WPF.ViewModels
{
    public class FdRaporSatiri
    {
        public long EtiketNumarasi { get; set; }
        public DateTime? Tarih { get; set; }
        public string? EvrakTipiAdi { get; set; }
        public double Miktar { get; set; }
        public string? Birim { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        public string? BelgeNo { get; set; }
        public string? Aciklama { get; set; }
        public string? Kullanici { get; set; }
        public string? StokKodu { get; set; }
        public string? StokAdi { get; set; }
        public string? Parti { get; set; }
        public string? Depo { get; set; }
        public string? KaynakDepo { get; set; }
        public string? MusteriKodu { get; set; }
        public string? MusteriUnvan { get; set; }

        /// <summary>
        /// This is computed on every get rather than stored, so a change to MusteriKodu or
        /// MusteriUnvan shows on the next read. The formatting itself is left to
        /// CariSevkOrtak.MusteriGoster.
        /// </summary>
        public string? MusteriGosterim => CariSevkOrtak.MusteriGoster(MusteriKodu, MusteriUnvan);
    }
}
