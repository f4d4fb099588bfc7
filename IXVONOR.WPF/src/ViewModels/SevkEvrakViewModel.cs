/*
 * Holds row types for shipment screens. SevkEdilebilirEtiket carries one shippable label with its
 * stock, weight, work order and customer data, and SatilanSevkSatiri carries one sold shipment
 * line. Both show the customer through CariSevkOrtak.MusteriGoster, which joins the customer code
 * and title into one display string.
 */
using System;
using System.Data.SqlClient;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.ViewModels
{
    public class SevkEdilebilirEtiket
    {
        /// <summary>
        /// Plain auto-property that raises no change notification, unlike Kilitli on
        /// SatilanSevkSatiri.
        /// </summary>
        public bool IsSelected { get; set; }
        public int HareketId { get; set; }
        public long EtiketNumarasi { get; set; }
        public DateTime? Tarih { get; set; }
        public int StokId { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        public string IsEmriNo { get; set; }
        public int? MusteriId { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        /// <summary>
        /// Computed on every read from MusteriKodu and MusteriUnvan, and raises no notification of
        /// its own when they change.
        /// </summary>
        public string MusteriGosterim => CariSevkOrtak.MusteriGoster(MusteriKodu, MusteriUnvan);
        public string EvrakTipiAdi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string Parti { get; set; }
        public string Bolge { get; set; }
    }
    internal static class CariSevkOrtak
    {
        /// <summary>
        /// Whitespace-only parts count as missing. For example ("K1", "X") gives "K1 - X", ("K1", "
        /// ") gives "K1", and (null, null) gives an empty string.
        /// </summary>
        public static string MusteriGoster(string kodu, string unvan)
        {
            if (string.IsNullOrWhiteSpace(kodu)) return unvan ?? "";
            if (string.IsNullOrWhiteSpace(unvan)) return kodu;
            return kodu + " - " + unvan;
        }
    }
    public class SatilanSevkSatiri : BaseViewModel
    {
        private bool _kilitli;
        public int HareketId { get; set; }
        public long EtiketNumarasi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public string Parti { get; set; }
        public int? MusteriId { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string MusteriGosterim => CariSevkOrtak.MusteriGoster(MusteriKodu, MusteriUnvan);
        /// <summary>
        /// The only property on this row that notifies bindings when it changes.
        /// </summary>
        public bool Kilitli
        {
            get => _kilitli;
            set { _kilitli = value; OnPropertyChanged(nameof(Kilitli)); }
        }
        /// <summary>
        /// Completes at once because the row has nothing to fetch.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync() => System.Threading.Tasks.Task.CompletedTask;
    }
}
