/*
 * Two small list items for pickers: each pairs a LogicalRef key with a shown text, and ToString
 * returns that text so lists display it.
 */
namespace IXVONOR.WPF.ViewModels
{
    public class RefItem
    {
        public int LogicalRef { get; set; }
        public string Ad { get; set; }

        public override string ToString() => Ad;
    }

    public class AgirlikItem
    {
        public int LogicalRef { get; set; }
        public double Agirlik { get; set; }

        /// <summary>
        /// N2 gives two decimals, so a weight of 12.5 shows as "12.50 kg".
        /// </summary>
        public string Display => $"{Agirlik:N2} kg";

        public override string ToString() => Display;
    }
}
