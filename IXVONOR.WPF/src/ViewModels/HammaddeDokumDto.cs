/*
 * Two plain data carriers for the raw material dump screen, with no behaviour and no change
 * notification. HammaddeDokumEtiketDto holds a label still waiting to be dumped, with the
 * reference ids its record carries. HammaddeDokumKayitDto holds a record already moved to a target
 * depot.
 */
using System;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Hammadde Döküm ekranında dökülmeyi bekleyen (HammaddeGiris) bir etiket. Orijinal
    /// kayıt bilgileri aktarımda yeni hareket kaydına aynen geçirilir.
    /// </summary>
    public class HammaddeDokumEtiketDto
    {
        public int LogicalRef { get; set; }
        public long EtiketNumarasi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string BirimKodu { get; set; }
        public string Sezon { get; set; }
        public DateTime Tarih { get; set; }
        public string Aciklama { get; set; }
        public string BelgeNo { get; set; }
        public int DepoId { get; set; }
        public int DepoNo { get; set; }
        public string DepoAdi { get; set; }
        /// <summary>
        /// These reference ids are nullable, so a label may come with any of them unset.
        /// </summary>
        public int? SeleId { get; set; }
        public int SeleSayisi { get; set; }
        public int? PaletId { get; set; }
        public int? TransPaletId { get; set; }
        public int? BolgeId { get; set; }
        public string BolgeAdi { get; set; }
        public string UreticiAdi { get; set; }
        public int? KaliteId { get; set; }
        public int? MakineId { get; set; }
        public int? VardiyaId { get; set; }
        public int? CesitId { get; set; }
        public int? UreticiId { get; set; }
        public int? PlakaId { get; set; }
        public int? LojistikFirmaId { get; set; }
        public int? PartiId { get; set; }
        public int? GgnLotNoId { get; set; }
        /// <summary>
        /// OrjNet and OrjBrut are kept apart from NetAgirlik and BrutAgirlik, so the original
        /// weights remain available next to the displayed ones.
        /// </summary>
        public double OrjNet { get; set; }
        public double OrjBrut { get; set; }
        /// <summary>Listedeki "Seç" kutusu; toplu aktarım işaretli satırları alır.</summary>
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// Hammadde Döküm ile hedef depoya aktarılmış bir kayıt; KaynakHareketId dökülen etiketin
    /// hareketidir (AKTARIMID).
    /// </summary>
    public class HammaddeDokumKayitDto
    {
        public int LogicalRef { get; set; }
        public int KaynakHareketId { get; set; }
        public long EtiketNumarasi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string BirimKodu { get; set; }
        public string Sezon { get; set; }
        public DateTime Tarih { get; set; }
        /// <summary>
        /// The target depot is held both as an id and as a depot number, like DepoId and DepoNo on
        /// the label.
        /// </summary>
        public int HedefDepoId { get; set; }
        public int HedefDepoNo { get; set; }
        public string HedefDepoAdi { get; set; }
        public string BolgeAdi { get; set; }
        public string UreticiAdi { get; set; }
        /// <summary>
        /// AktarimZamani is a separate timestamp from the label's own Tarih.
        /// </summary>
        public DateTime AktarimZamani { get; set; }
        public bool Silindimi { get; set; }
        public int SeleSayisi { get; set; }
        public int? PaletId { get; set; }
    }
}
