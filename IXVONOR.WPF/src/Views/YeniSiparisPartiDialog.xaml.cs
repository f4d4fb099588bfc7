/*
 * Modal dialog that asks for a code, then trims and upper-cases it and exposes the result through
 * PartiKodu when the dialog closes with a true result.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class YeniSiparisPartiDialog : Window
    {
        /// <summary>
        /// Stays null unless Ekle succeeds, so read it only after ShowDialog returns true.
        /// </summary>
        public string PartiKodu { get; private set; }

        public YeniSiparisPartiDialog()
        {
            InitializeComponent();
            PartiKoduTextBox.Focus();
        }

        private void Ekle_Click(object sender, RoutedEventArgs e)
        {
            var kod = PartiKoduTextBox.Text?.Trim();
            // Blank or whitespace-only input shows a warning and leaves the dialog open.
            if (string.IsNullOrWhiteSpace(kod))
            {
                BilgiMesajWindow.Goster("Uyarı", "Parti kodu boş olamaz.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // Invariant casing is independent of culture, so " ab12 " becomes "AB12".
            PartiKodu = kod.ToUpperInvariant();
            DialogResult = true;
        }

        private void Iptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
