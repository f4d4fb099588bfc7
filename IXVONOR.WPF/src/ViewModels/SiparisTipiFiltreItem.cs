namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Sipariş tipi filtre item'ı
    /// </summary>
    public class SiparisTipiFiltreItem
    {
        public string Ad { get; set; }
        /// <summary>
        /// Nullable, so an entry can carry no order type at all.
        /// </summary>
        public int? Tipi { get; set; }
    }
}
