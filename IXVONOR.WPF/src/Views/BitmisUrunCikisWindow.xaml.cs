/*
 * Code-behind for a window whose only added behaviour is closing when Escape is pressed.
 */
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views;

public partial class BitmisUrunCikisWindow : Window
{
    public BitmisUrunCikisWindow()
    {
        InitializeComponent();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
