/*
 * Plain data holders for the vehicle-loading screen: a work-order row, a label that can still be
 * loaded and a pallet already loaded. Apart from the work-order status text, every member is an
 * auto-property with no logic, so each value is only what the caller assigns.
 */
using System;
using System.Data.SqlClient;

// Araç yükleme ekranındaki iş emri satırı
namespace IXVONOR.WPF.ViewModels
{
    public class AracYuklemeIsEmri
    {
        public int IsEmriId { get; set; }
        public string IsEmriNo { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriAdi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string SiparisNo { get; set; }
        public string PartiNo { get; set; }
        public double Planlanan { get; set; }
        public bool YuklemeTamamlandi { get; set; }
        /// <summary>
        /// Computed on each read from YuklemeTamamlandi. The class raises no change notification,
        /// so a view showing this text refreshes only when the whole row is rebound.
        /// </summary>
        public string DurumText { get { return YuklemeTamamlandi ? "YÜKLENDİ" : "Bekliyor"; } }
    }

    // Yüklenebilir etiket
    public class YuklenebilirEtiket
    {
        public int HareketId { get; set; }
        public long EtiketNumarasi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string PartiNo { get; set; }
        /// <summary>
        /// Nullable, so a label without a date is held as null rather than as a default DateTime.
        /// </summary>
        public DateTime? Tarih { get; set; }
    }

    // Yüklenen palet
    public class YuklenenPalet
    {
        public int HareketId { get; set; }
        public string AdresKodu { get; set; }
        public long EtiketNumarasi { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double PaletAgirlik { get; set; }
        public string IsEmriNo { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
    }
}
