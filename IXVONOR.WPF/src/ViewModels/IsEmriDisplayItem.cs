/*
 * Holds one work order row for list display, flattening order, stock, season and customer data
 * into plain settable properties. The only derived value, IsEmriTipiAdi, turns the numeric
 * IsEmriTipi code into a labelled string, and PropertyChanged fires only when a caller invokes
 * OnPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Liste gösterim için wrapper class
    /// </summary>
    public class IsEmriDisplayItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name, so a property can
        /// call this with no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public int LogicalRef { get; set; }
        public int SiparisId { get; set; }
        public string IsEmriNo { get; set; }
        public string UretimNoktasi { get; set; }
        public string PartiNo { get; set; }
        public string SiparisNo { get; set; }
        public string BelgeNumarasi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public double UretilenMiktar { get; set; }
        public string BirimKodu { get; set; }
        public string SezonAdi { get; set; }
        public DateTime Tarih { get; set; }
        public bool Aktarildi { get; set; }
        public string LogoFisNo { get; set; }
        public int IsEmriTipi { get; set; }
        public int SiparisTipi { get; set; }
        
        // Müşteri bilgileri
        public int MusteriId { get; set; }
        public string MusteriAdi { get; set; }
        
        /// <summary>
        /// Recomputed from IsEmriTipi on every read, since nothing is stored.
        /// </summary>
        public string IsEmriTipiAdi
        {
            get
            {
                // Defined codes other than SipariseBagli all read as Serbest.
                string isEmriTipiAdi = Enum.IsDefined(typeof(IXVONOR.Core.Enums.IsEmriTipi), IsEmriTipi) 
                    ? (IsEmriTipi == (int)IXVONOR.Core.Enums.IsEmriTipi.SipariseBagli ? "Siparişe Bağlı" : "Serbest")
                    : "Bilinmiyor";
                // An undefined code such as 99 shows as "99 - Bilinmiyor".
                return $"{IsEmriTipi} - {isEmriTipiAdi}";
            }
        }
    }
}
