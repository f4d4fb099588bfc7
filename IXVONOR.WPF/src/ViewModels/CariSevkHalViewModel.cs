using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Cari Sevk Hal için ViewModel
    /// </summary>
    public class CariSevkHalViewModel : CariSevkViewModel
    {
        /// <summary>
        /// Wholesale-market shipment screen. Its parent type is 4 and its branch name is "HAL".
        /// </summary>
        public CariSevkHalViewModel()
            : base(NorveliaVeLogoEvrakTipi.CariSevkHal, "Cari Sevk - Hal", isEmriTipi: 4, sabitSezonKodu: "HAL")
        {
        }
    }
}
