/*
 * Holds one stock-entry movement row: the ids and amounts as stored, plus display-only text filled
 * in alongside them. Nullable ids mark fields a movement may leave empty, while StokId and DepoId
 * are always set. MusteriGosterim is not stored; it builds the customer text from code and title
 * through CariSevkOrtak.MusteriGoster on each read.
 */
using System;

namespace IXVONOR.WPF.ViewModels
{
    public class StokGirisSatiri
    {
        public int HareketId { get; set; }
        public long EtiketNumarasi { get; set; }
        public DateTime? Tarih { get; set; }
        public int StokId { get; set; }
        public int? BirimId { get; set; }
        public string BirimKodu { get; set; }
        public double Miktar { get; set; }
        /// <summary>
        /// NetAgirlik, BrutAgirlik and Dara are separate values; nothing here derives one from the
        /// others, so whoever fills the row must keep them consistent.
        /// </summary>
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        public int? PartiId { get; set; }
        public int DepoId { get; set; }
        public int? MusteriId { get; set; }
        public int? SezonId { get; set; }
        public int? BolgeId { get; set; }
        public int? KaliteId { get; set; }
        public int? CesitId { get; set; }
        public int? UreticiId { get; set; }
        public int? PaletId { get; set; }
        public double PaletAgirlik { get; set; }
        public int? TransPaletId { get; set; }
        public double TransPaletAgirlik { get; set; }
        public string BelgeNo { get; set; }
        public string Aciklama { get; set; }

        // Görüntü alanları.
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string Parti { get; set; }
        public string Depo { get; set; }
        public string Sezon { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string MusteriGosterim => CariSevkOrtak.MusteriGoster(MusteriKodu, MusteriUnvan);
    }
}
