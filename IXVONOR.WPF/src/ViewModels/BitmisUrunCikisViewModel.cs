/*
 * Reuses the CariSevkViewModel flow for finished-goods output, with work-order mode turned off and
 * the production document type filter fixed at 28.
 */
using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    public class BitmisUrunCikisViewModel : CariSevkViewModel
    {
        public BitmisUrunCikisViewModel()
            : base(NorveliaVeLogoEvrakTipi.BitmisUrunCikis, "Bitmiş Ürün Çıkış") { }
        protected override bool IsEmriBazli => false;
        protected override int UretimEvrakTipiFiltre => 28;
    }
}
