using System.Windows.Controls;

namespace IXVONOR.WPF.Views;

/// <summary>
/// Malzeme Takibi > Fire Çıkış ekranı.
/// </summary>
public partial class FireCikisView : UserControl
{
    public FireCikisView()
    {
        // This only loads the XAML; the view has no code-behind handlers.
        InitializeComponent();
    }
}
