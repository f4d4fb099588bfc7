/*
 * Modal prompt for a single parti code. The caller sets the title and label through the
 * constructor, shows the dialog, and reads PartiKodu when DialogResult is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class PartiKoduInputDialog : Window
    {
        /// <summary>
        /// Set only by Save_Click, with surrounding whitespace trimmed, so it stays null when the
        /// dialog is cancelled.
        /// </summary>
        public string PartiKodu { get; private set; }

        public PartiKoduInputDialog(string title, string label)
        {
            InitializeComponent();
            this.Title = title;
            this.LabelText.Text = label;
            
            this.Loaded += (s, e) => PartiKoduBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only input shows a warning and leaves the dialog open.
            if (string.IsNullOrWhiteSpace(PartiKoduBox.Text))
            {
                BilgiMesajWindow.Goster("Uyarı", "Parti kodu boş olamaz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            
            PartiKodu = PartiKoduBox.Text.Trim();
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
