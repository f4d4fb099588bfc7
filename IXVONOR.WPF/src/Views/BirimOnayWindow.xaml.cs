/*
 * Asks the user to confirm a unit in a modal dialog and returns true only when Devam is clicked.
 * Onayla fills the texts, centres the dialog over the active window if there is one, and reads
 * _sonuc after ShowDialog returns.
 */
using System;
using System.Windows;
using System.Linq;

namespace IXVONOR.WPF.Views;

public partial class BirimOnayWindow : Window
{
    /// <summary>
    /// Stays false unless Devam_Click runs, so closing the window any other way counts as a
    /// refusal.
    /// </summary>
    private bool _sonuc;

    public BirimOnayWindow()
    {
        InitializeComponent();
    }

    public static bool Onayla(string birim, string? detay = null)
    {
        var dialog = new BirimOnayWindow();
        // A blank or null unit is shown as "SEÇİLMEDİ"; otherwise it is trimmed and uppercased,
        // for example " a1 " becomes "A1".
        dialog.BirimText.Text = string.IsNullOrWhiteSpace(birim) ? "SEÇİLMEDİ" : birim.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(detay))
        {
            // If detay is blank, DetayText keeps whatever text the XAML gives it.
            dialog.DetayText.Text = detay;
        }

        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        if (owner is not null && owner != dialog)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();
        return dialog._sonuc;
    }

    private void Devam_Click(object sender, RoutedEventArgs e)
    {
        _sonuc = true;
        Close();
    }

    private void Iptal_Click(object sender, RoutedEventArgs e)
    {
        _sonuc = false;
        Close();
    }
}
