using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views;

/// <summary>
/// FD — Paketleme Sonrası Transfer penceresi. Bu code-behind yalnızca XAML'ı ayağa kaldırır
/// ve Esc ile kapatmayı sağlar.
/// </summary>
public partial class FdPaketlemeSonrasiTransferWindow : Window
{
    public FdPaketlemeSonrasiTransferWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Escape closes the window; other keys are not marked handled, so the focused control still
    /// receives them.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
