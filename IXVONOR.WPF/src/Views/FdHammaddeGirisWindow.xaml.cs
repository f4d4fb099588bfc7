using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views;

/// <summary>
/// FD (Fason Depo) — hammadde giriş penceresi. Bu code-behind yalnızca XAML'ı ayağa kaldırır
/// ve Esc ile kapatmayı sağlar.
/// </summary>
public partial class FdHammaddeGirisWindow : Window
{
    public FdHammaddeGirisWindow()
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
