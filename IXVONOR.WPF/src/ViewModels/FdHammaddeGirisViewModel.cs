using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Freeze Dry hammadde girişi: alınan hammaddenin FD için tartılıp FD Hammadde Depoya transferi.
    /// LOGO tipi 25.
    /// UI StokGirisFormuViewModel'den gelir; bu sınıf sadece tipi/başlığı çözer.
    /// </summary>
    public class FdHammaddeGirisViewModel : StokGirisFormuViewModel
    {
        /// <summary>
        /// Only the document type and texts differ from the base stock entry form.
        /// </summary>
        protected override NorveliaVeLogoEvrakTipi EvrakTipiDeger => NorveliaVeLogoEvrakTipi.HammddeGirisiFreezeDry;
        protected override string EvrakTipiKodu => "HammddeGirisiFreezeDry";
        public override string Baslik => "FD Hammadde Giriş";
        public override string AltBaslik => "Alınan hammadde FD için geldiğinde, yaş meyvede üretim yapılmadan tartılıp FD Hammadde Depoya transfer edilir.";
        protected override string VarsayilanBirimKodu => "KG";
        /// <summary>
        /// The document number is optional for this form, and weights default to KG.
        /// </summary>
        public override bool BelgeNoZorunlu => false;
    }
}
