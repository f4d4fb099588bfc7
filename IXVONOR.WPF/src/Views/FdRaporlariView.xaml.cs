using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views;

/// <summary>
/// FD — Raporlar görünümü. Kapat butonu, görünümü barındıran pencereyi kapatır.
/// </summary>
public partial class FdRaporlariView : UserControl
{
    public FdRaporlariView()
    {
        InitializeComponent();
    }

    private void Kapat_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the view is not inside a window, and then nothing is closed.
        Window.GetWindow(this)?.Close();
    }
}
