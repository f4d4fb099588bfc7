/*
 * Two plain data carriers with settable properties and no behaviour. The first holds one transfer
 * outcome per label, using depot names. The second holds a label's quantities, weights and many
 * foreign-key ids. They share the label number, stock, quantity and weight fields, but nothing in
 * either class links them.
 */
using System;

namespace IXVONOR.WPF.ViewModels
{
    public class FdTransferKayitDto
    {
        public long EtiketNumarasi { get; set; }
        public string? StokKodu { get; set; }
        public string? StokAdi { get; set; }
        public double Miktar { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string? BirimKodu { get; set; }
        public string? Sezon { get; set; }
        public string? KaynakDepoAdi { get; set; }
        public string? HedefDepoAdi { get; set; }
        /// <summary>
        /// This is a non-nullable DateTime, so a record that is never assigned reads as
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime AktarimZamani { get; set; }
        /// <summary>
        /// This defaults to false until it is set explicitly.
        /// </summary>
        public bool Aktarildi { get; set; }
    }

    public class FdTransferEtiketDto
    {
        public int LogicalRef { get; set; }
        public long EtiketNumarasi { get; set; }
        public string? StokKodu { get; set; }
        public string? StokAdi { get; set; }
        public int StokId { get; set; }
        public double Miktar { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        public double PaletAgirlik { get; set; }
        public double TransPaletAgirlik { get; set; }
        public double OrjNet { get; set; }
        public double OrjBrut { get; set; }
        /// <summary>
        /// Nullable ids keep "not set" apart from 0. By contrast, StokId and KaynakDepoId are plain
        /// ints that read 0 when unset.
        /// </summary>
        public int? BirimId { get; set; }
        public string? BirimKodu { get; set; }
        public string? Sezon { get; set; }
        public int? SezonId { get; set; }
        /// <summary>
        /// Unlike FdRaporSatiri.Tarih, this date is not nullable.
        /// </summary>
        public DateTime Tarih { get; set; }
        public string? Aciklama { get; set; }
        public string? BelgeNo { get; set; }
        public int KaynakDepoId { get; set; }
        /// <summary>
        /// The depot is carried both as an int id and as a short number. These are separate
        /// properties and are not kept in sync.
        /// </summary>
        public short KaynakDepoNo { get; set; }
        public string? KaynakDepoAdi { get; set; }
        public int? PartiId { get; set; }
        public int? SeleId { get; set; }
        public int? PaletId { get; set; }
        public int? TransPaletId { get; set; }
        public int? BolgeId { get; set; }
        public int? KaliteId { get; set; }
        public int? MakineId { get; set; }
        public int? VardiyaId { get; set; }
        public int? CesitId { get; set; }
        public int? UreticiId { get; set; }
        public int? PlakaId { get; set; }
        public int? LojistikFirmaId { get; set; }
        public int? GgnLotNoId { get; set; }
        public int? MusteriId { get; set; }
    }
}
