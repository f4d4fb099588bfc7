using System.Windows.Controls;

namespace IXVONOR.WPF.Views;

/// <summary>
/// FD — Üretim Sonrası Transfer görünümü.
/// </summary>
public partial class FdUretimSonrasiTransferView : UserControl
{
    public FdUretimSonrasiTransferView()
    {
        // This only loads the XAML; the view has no code-behind handlers.
        InitializeComponent();
    }
}
