namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// İş Emri Oluştur ekranında henüz iş emri açılmamış, onaylı bir sipariş satırı.
    /// Kodu/adı alanları sorgudan sonra bellekte doldurulur.
    /// </summary>
    public class SiparisDetayIsEmriItem
    {
        /// <summary>Sipariş detay satırının LogicalRef'i.</summary>
        public int LogicalRef { get; set; }
        public int SiparisId { get; set; }
        public string FisNo { get; set; }
        public string BelgeNo { get; set; }
        public int CariId { get; set; }
        public string CariKodu { get; set; }
        public string CariUnvan { get; set; }
        public int StokId { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public int? BirimId { get; set; }
        public string BirimKodu { get; set; }
        public int DepoId { get; set; }
        public int EntegrasyonId { get; set; }
        public string Aciklama { get; set; }
        /// <summary>SiparisTipi enum'unun int değeri (filtre listesi int tutar).</summary>
        public int SiparisTipi { get; set; }
    }
}
