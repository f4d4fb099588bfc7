using System.Windows;

namespace IXVONOR.WPF.Views;

/// <summary>
/// Malzeme Takibi > Fire Çıkış ekranının ayrı açılan pencere sarmalayıcısı.
/// </summary>
public partial class FireCikisWindow : Window
{
    public FireCikisWindow()
    {
        // This only loads the XAML; the window has no code-behind handlers.
        InitializeComponent();
    }
}
