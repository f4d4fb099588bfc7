/*
 * One stored row built around EtiketNumarasi, DepoId, StokId, BirimId and Miktar. It carries
 * optional order, IsEmri, logistics, weighing and lookup references, plus transfer, lock and
 * deletion flags. Table and Column attributes fix the table name and several column names; the
 * other properties follow the mapper's default naming. The unmapped properties at the end are
 * display values that callers copy in; the entity neither stores nor fills them.
 */
using IXVONOR.Core.Enums;
using IXVONOR.Core.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IXVONOR.Core.Entities
{
    [Table("IXVONOR_HAREKETLER")]
    public class IxvonorHareketler : IEntity, IAuditable
    {
        [Column("LOGICALREF")]
        public int LogicalRef { get; set; }
        /// <summary>
        /// A long, not an int. BagliEtiketNumarasi shares this long type but is nullable.
        /// </summary>
        public long EtiketNumarasi { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        /// <summary>
        /// Several references are stored twice, as an id and as a copied code or number:
        /// KullaniciId/KullaniciKodu, DepoId/DepoNo, AdresId/AdresKodu and BirimId/BirimKodu. The
        /// entity does not keep each pair in step.
        /// </summary>
        public int? KullaniciId { get; set; }
        public string KullaniciKodu { get; set; }
        public int DepoId { get; set; }
        public int DepoNo { get; set; }
        public int? AdresId { get; set; }
        public string AdresKodu { get; set; }
        public int StokId { get; set; }
        public int? PartiId { get; set; }
        [Column("TARIH")]
        public DateTime Tarih { get; set; }
        public int BirimId { get; set; }
        public string BirimKodu { get; set; }
        public double Miktar { get; set; }
        [Column("GIRISCIKISTIPI")]
        public string GirisCikisTipi { get; set; }
        public int NormalIade { get; set; }
        /// <summary>
        /// Typed as the enum here, whereas IxvonorEvrakTipiKriter keeps the same kind of value as a
        /// plain int. EvrakTipiAdi below is a separate stored string and is not derived from this
        /// property.
        /// </summary>
        public NorveliaVeLogoEvrakTipi EvrakTipi { get; set; }
        public int EntegrasyonId { get; set; }
        public int KioskId { get; set; }
        public string FisNo { get; set; }
        public string BelgeNo { get; set; }
        public int? MusteriId { get; set; }
        public int? SiparisMasterId { get; set; }
        public int? SiparisDetayId { get; set; }
        [Column("ISEMRIID")]
        public int? IsEmriId { get; set; }
        [Column("ISEMRINO")]
        public string IsEmriNo { get; set; }
        public int? LojistikFirmaId { get; set; }
        public string LojistikFirmaKodu { get; set; }
        public int? BolgeId { get; set; }
        public int? KaliteId { get; set; }
        public int? MakineId { get; set; }
        public int? Vardiya { get; set; }
        public int? VardiyaId { get; set; }
        public string VardiyaKodu { get; set; }
        public int? PlakaId { get; set; }
        public int? SeleSayisi { get; set; }
        public int? SeleId { get; set; }
        public int? GgnLotNoId { get; set; }
        public int? CesitId { get; set; }
        public int? UreticiId { get; set; }
        public int? RenkId { get; set; }
        public string Aciklama { get; set; }
        public string LogoFisNo { get; set; }
        /// <summary>
        /// OrjNet and OrjBrut are separate non-nullable doubles stored beside NetAgirlik and
        /// BrutAgirlik, so any of them left unset reads 0.
        /// </summary>
        public double OrjNet { get; set; }
        public double OrjBrut { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        [Column("DARA")]
        public double Dara { get; set; }
        /// <summary>
        /// The pallet and trans-pallet weights are nullable, unlike Dara, so an unset weight (null)
        /// stays distinct from 0.
        /// </summary>
        public int? PaletId { get; set; }
        public double? PaletAgirlik { get; set; }
        public int? TransPaletId { get; set; }
        public double? TransPaletAgirlik { get; set; }
        public bool ManuelKayit { get; set; }
        public bool? LogoDanSilinsinMi { get; set; }
        public DateTime? LogoIptalZamani { get; set; }
        public bool? LogoDuzeltmeBekliyor { get; set; }
        public bool Satisildi { get; set; }
        /// <summary>
        /// The Column attribute maps Silindimi to SILINIDIMI; renaming either side breaks that
        /// mapping.
        /// </summary>
        [Column("SILINIDIMI")]
        public bool Silindimi { get; set; }
        [Column("KILITLI")]
        public bool Kilitli { get; set; }
        [Column("BAGLIETIKETNUMARASI")]
        public long? BagliEtiketNumarasi { get; set; }
        public bool Aktarildi { get; set; }
        public string EvrakTipiAdi { get; set; }
        public int? AktarimId { get; set; }
        /// <summary>
        /// Mapped to FIRMANO. It is an int here, while IxvonorIsEmri holds FirmaNo as int?.
        /// </summary>
        [Column("FIRMANO")]
        public int Firmano { get; set; }
        /// <summary>
        /// A string here, while IxvonorIsEmri stores the period as int?, so joins between them
        /// need a conversion.
        /// </summary>
        [Column("DONEMNO")]
        public string Donemno { get; set; }
        /// <summary>
        /// SezonId and the string Sezon are both stored. The navigation property is named SezonRef,
        /// so it does not clash with the string Sezon.
        /// </summary>
        [Column("SEZONID")]
        public int? SezonId { get; set; }
        [Column("SEZON")]
        public string Sezon { get; set; }

        /// <summary>
        /// From here down the properties are unmapped: they are not read from or written to the
        /// table and stay null until a caller sets them.
        /// </summary>
        [NotMapped]
        public string StokKodu { get; set; }
        [NotMapped]
        public string StokAdi { get; set; }
        [NotMapped]
        public string MusteriKodu { get; set; }
        [NotMapped]
        public string MusteriUnvan { get; set; }
        [NotMapped]
        public string SiparisNo { get; set; }
        [NotMapped]
        public string PartiNo { get; set; }

        // Navigation properties
        public virtual IxvonorSezonlar SezonRef { get; set; }
    }
}
