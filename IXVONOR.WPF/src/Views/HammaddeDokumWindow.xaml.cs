/*
 * Window code-behind that only loads its XAML layout.
 */
using System.Windows;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views;

public partial class HammaddeDokumWindow : Window
{
    public HammaddeDokumWindow()
    {
        InitializeComponent();
    }
}
