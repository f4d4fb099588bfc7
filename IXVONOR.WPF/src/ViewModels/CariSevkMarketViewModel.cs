using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Cari Sevk Market için ViewModel - Market şubesi sevkiyatları
    /// </summary>
    public class CariSevkMarketViewModel : CariSevkViewModel
    {
        /// <summary>
        /// Store branch shipment screen. Its parent type is 3 and its branch name is "MARKET".
        /// </summary>
        public CariSevkMarketViewModel()
            : base(NorveliaVeLogoEvrakTipi.CariSevkMarket, "Cari Sevk - Market", isEmriTipi: 3, sabitSezonKodu: "MARKET")
        {
        }
    }
}
