using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// İade Girişi — müşteriden gelen iade ürünlerini stoğa girer.
    /// StokGirisFormuViewModel altyapısı aynen kullanılır;
    /// sadece iade kuralları farklı (müşteri ve İADE NEDENİ zorunlu) ve etiket baskısı "Belge Etiketi"
    /// ile tek çıktıda toplanır.
    /// </summary>
    public class IadeGirisViewModel : StokGirisFormuViewModel
    {
        /// <summary>
        /// The document type stored on each line comes from this override; the form and validation
        /// come from StokGirisFormuViewModel unchanged.
        /// </summary>
        protected override NorveliaVeLogoEvrakTipi EvrakTipiDeger => NorveliaVeLogoEvrakTipi.IadeGirisi;
        protected override string EvrakTipiKodu => "IadeGirisi";

        public override string Baslik => "İade Girişi";
        public override string AltBaslik =>
            "Müşteriden gelen iade ürünlerini stoğa girer. Müşteri, Belge No ve İade Nedeni zorunludur. " +
            "Ürünler satır satır kaydedilir; baskı 'Belge Etiketi' ile tek çıktıda (tüm satırlar) yapılır.";

        // İade kuralları
        public override bool BelgeNoZorunlu => true;
        /// <summary>
        /// The description field doubles as the return reason here, so making it mandatory is what
        /// enforces a reason on every return.
        /// </summary>
        public override bool AciklamaZorunlu => true;
        /// <summary>
        /// Returns must name the customer they came from, unlike a plain stock entry.
        /// </summary>
        public override bool MusteriZorunlu => true;

        // Form etiketleri iadeye uygun hale getiriliyor.
        public override string AciklamaEtiketi => "İade Nedeni";
        public override string MusteriEtiketi => "Müşteri (kimden iade) — zorunlu";

        // Baskı satır bazında değil, 'Belge Etiketi' ile tek çıktıda yapılır.
        protected override bool SatirBazliEtiketBas => false;

        /// <summary>
        /// Only saves the line; nothing prints per line because SatirBazliEtiketBas is false.
        /// </summary>
        public override string SatirKaydetButonMetni => "SATIRI KAYDET";
    }
}
