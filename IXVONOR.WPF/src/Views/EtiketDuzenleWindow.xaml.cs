using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views;

/// <summary>
/// "Etiket Düzenleme" penceresi. Bu code-behind yalnızca XAML'ı ayağa kaldırır ve
/// Esc / ✕ ile kapatmayı sağlar.
/// </summary>
public partial class EtiketDuzenleWindow : Window
{
    public EtiketDuzenleWindow()
    {
        InitializeComponent();
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The ✕ button and Escape both end in the same plain Close, so they behave identically.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
