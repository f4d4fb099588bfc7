/*
 * Shows a modal notice with a remaining quantity and the stock name plus its unit, centred over
 * the active application window when there is one.
 */
using System.Linq;
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class KalanUyariWindow : Window
    {
        public KalanUyariWindow()
        {
            InitializeComponent();
        }

        public static void Goster(double kalan, string stokAdi, string birim)
        {
            var w = new KalanUyariWindow();
            // N2 gives two decimals with the culture's grouping, so 1234.5 shows as 1,234.50 under
            // en-US.
            w.KalanText.Text = kalan.ToString("N2");
            // A unit of " kg " is trimmed and becomes " (kg)", while a null or blank unit adds
            // nothing.
            var b = string.IsNullOrWhiteSpace(birim) ? "" : " (" + birim.Trim() + ")";
            w.StokText.Text = stokAdi + b;
            var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            if (owner != null && owner != w)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // The call blocks until the dialog closes.
            w.ShowDialog();
        }

        private void Tamam_Click(object sender, RoutedEventArgs e) => Close();
    }
}
