/*
 * Holds one selectable unit with its LogicalRef, Ad and Faktor; ToString returns Ad, so list
 * controls show the name.
 */
namespace IXVONOR.WPF.ViewModels
{
    public class BirimSecim
    {
        public int LogicalRef { get; set; }
        public string Ad { get; set; }
        public double Faktor { get; set; }

        public override string ToString() => Ad;
    }
}
