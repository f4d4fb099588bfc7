/*
 * Configures the shared Cari Sevk screen for the CariSevkIkinciKalite document type titled "Cari
 * Sevk - 2. Kalite", with IsEmriBazli false and UretimEvrakTipiFiltre set to 14.
 */
using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Cari Sevk 2. Kalite için ViewModel
    /// </summary>
    public class CariSevk2KaliteViewModel : CariSevkViewModel
    {
        public CariSevk2KaliteViewModel()
            : base(NorveliaVeLogoEvrakTipi.CariSevkIkinciKalite, "Cari Sevk - 2. Kalite")
        {
        }

        protected override bool IsEmriBazli => false;

        protected override int UretimEvrakTipiFiltre => 14;
    }
}
