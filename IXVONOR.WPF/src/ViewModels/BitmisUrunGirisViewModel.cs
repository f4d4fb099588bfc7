/*
 * Supplies the BitmisUrunGiris enum value and its matching string code to the shared
 * StokGirisFormuViewModel, which holds the form logic. The overrides here only set the title, the
 * required flags and the customer label.
 */
using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    // BitmisUrunGirisViewModel
    // Bitmiş ürün girişinde sezon ZORUNLU, müşteri ZORUNLU.
    public class BitmisUrunGirisViewModel : StokGirisFormuViewModel
    {
        protected override NorveliaVeLogoEvrakTipi EvrakTipiDeger => NorveliaVeLogoEvrakTipi.BitmisUrunGiris;
        protected override string EvrakTipiKodu => "BitmisUrunGiris";
        public override string Baslik => "Bitmiş Ürün Giriş";
        public override bool SezonZorunlu => true;
        public override bool MusteriZorunlu => true;
        public override string MusteriEtiketi => "Müşteri — zorunlu";
    }
}
