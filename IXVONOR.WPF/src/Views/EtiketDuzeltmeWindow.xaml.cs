using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views;

/// <summary>
/// Etiket düzeltme penceresi. Bu sınıf yalnızca XAML'ı ayağa kaldıran ince bir code-behind'dır;
/// Esc ile kapatmayı sağlar.
/// </summary>
public partial class EtiketDuzeltmeWindow : Window
{
    public EtiketDuzeltmeWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Escape closes the window; other keys are not marked handled, so focused controls still get
    /// them.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
