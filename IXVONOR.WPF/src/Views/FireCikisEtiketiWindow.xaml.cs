using System.Windows;

namespace IXVONOR.WPF.Views;

/// <summary>
/// Fire Çıkış etiketinin ayrı açılan penceresi.
/// </summary>
public partial class FireCikisEtiketiWindow : Window
{
    public FireCikisEtiketiWindow()
    {
        // This only loads the XAML; the window has no code-behind handlers.
        InitializeComponent();
    }
}
