/*
 * Code-behind for a window that closes itself whenever the Escape key is pressed.
 */
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views;

public partial class CariSevkHalWindow : Window
{
    public CariSevkHalWindow()
    {
        InitializeComponent();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}
