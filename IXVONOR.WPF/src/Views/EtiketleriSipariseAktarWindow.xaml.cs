/*
 * Window code-behind that only loads its XAML markup, nothing else.
 */
using System.Windows;

namespace IXVONOR.WPF.Views;

public partial class EtiketleriSipariseAktarWindow : Window
{
    public EtiketleriSipariseAktarWindow()
    {
        InitializeComponent();
    }
}
