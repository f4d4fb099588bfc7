using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Paketleme sonrası FD'ye verilecek ürünlerin transferi.
    /// LOGO tipi 27.
    /// UI StokGirisFormuViewModel'den gelir; bu sınıf sadece tipi/başlığı çözer.
    /// </summary>
    public class FdPaketlemeSonrasiTransferViewModel : StokGirisFormuViewModel
    {
        /// <summary>
        /// Keeps the base form's default unit and document-number rule; only type and texts change.
        /// </summary>
        protected override NorveliaVeLogoEvrakTipi EvrakTipiDeger => NorveliaVeLogoEvrakTipi.PaketlemeSonrasiTransferFreezeDry;
        protected override string EvrakTipiKodu => "PaketlemeSonrasiTransferFreezeDry";
        public override string Baslik => "Paketleme Sonrası Transfer (FD)";
        public override string AltBaslik => "Paketleme sonrası FD'ye verilecek ürünler stok seçilip tartılarak FD Hammadde Depoya transfer edilir.";
    }
}
