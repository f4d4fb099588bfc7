/*
 * Holds the data for printing a customer shipment document. It has a header with the document
 * number, type, date, customer details, operator and trace text, plus one CariSevkBelgeSatiri for
 * each shipped label, giving its stock, quantity, weights and lot.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>Cari sevk belgesi yazdırma verisi.</summary>
    public class CariSevkBelgeModel
    {
        public long EvrakNo { get; set; }
        public string Baslik { get; set; }
        public string EvrakTipiAdi { get; set; }
        public System.DateTime Tarih { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string MusteriIl { get; set; }
        public string MusteriVergiNo { get; set; }
        public string MusteriTelefon { get; set; }
        public string KullaniciAdi { get; set; }
        public string KayitBilgisi { get; set; }
        /// <summary>
        /// Starts as an empty list so rows can be added without a null check; assigning null
        /// replaces the list.
        /// </summary>
        public List<CariSevkBelgeSatiri> Satirlar { get; set; } = new List<CariSevkBelgeSatiri>();
    }

    /// <summary>Cari sevk belgesindeki bir etiket (kalem) satırı.</summary>
    public class CariSevkBelgeSatiri
    {
        public long EtiketNo { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string Parti { get; set; }
    }

}
