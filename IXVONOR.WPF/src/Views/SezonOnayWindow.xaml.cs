/*
 * Modal confirmation of the working season: Goster shows the season name, blocks until the window
 * closes and returns one of three choices. Each button handler stores its choice in _sonuc before
 * closing, and Goster reads that field after ShowDialog returns.
 */
using System;
using System.Linq;
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class SezonOnayWindow : Window
    {
        public enum Sonuc
        {
            Iptal,
            Devam,
            Degistir
        }

        /// <summary>
        /// Starts as Iptal, so closing the window any way other than a button, such as the title
        /// bar, reports a cancel.
        /// </summary>
        private Sonuc _sonuc = Sonuc.Iptal;

        public SezonOnayWindow()
        {
            InitializeComponent();
        }

        public static Sonuc Goster(string sezonAdi)
        {
            var win = new SezonOnayWindow();
            // A null or blank name shows a placeholder; otherwise the name is trimmed and
            // upper-cased, so " yaz " is shown as "YAZ".
            win.SezonText.Text = string.IsNullOrWhiteSpace(sezonAdi)
                ? "SEZON SEÇİLMEDİ"
                : sezonAdi.Trim().ToUpperInvariant();

            // The currently active application window, if there is one, becomes the owner so the
            // dialog is centred over it.
            var owner = Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(x => x.IsActive);

            if (owner != null && !ReferenceEquals(owner, win))
            {
                win.Owner = owner;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            win.ShowDialog();
            return win._sonuc;
        }

        private void Devam_Click(object sender, RoutedEventArgs e)
        {
            _sonuc = Sonuc.Devam;
            Close();
        }

        private void Degistir_Click(object sender, RoutedEventArgs e)
        {
            _sonuc = Sonuc.Degistir;
            Close();
        }

        private void Iptal_Click(object sender, RoutedEventArgs e)
        {
            _sonuc = Sonuc.Iptal;
            Close();
        }
    }
}
