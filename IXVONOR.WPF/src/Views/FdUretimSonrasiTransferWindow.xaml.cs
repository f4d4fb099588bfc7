using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views;

/// <summary>
/// FD (Fason Depo) — Üretim Sonrası Transfer penceresi sarmalayıcısı. Esc ile kapatılır.
/// </summary>
public partial class FdUretimSonrasiTransferWindow : Window
{
    public FdUretimSonrasiTransferWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Escape closes the window; other keys are not marked handled and reach the focused control.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
