/*
 * Hosts the CariSevk screen: one handler closes the containing window, and another runs the view
 * model's SevkEtCommand when the label grid is double-clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views;

public partial class CariSevkView : UserControl
{
    public CariSevkView()
    {
        InitializeComponent();
    }

    private void Kapat_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not in a window, and then nothing is closed.
        Window.GetWindow(this)?.Close();
    }

    /// <summary>
    /// The double-click does nothing unless the DataContext is a CariSevkViewModel and
    /// SevkEtCommand.CanExecute allows it.
    /// </summary>
    private void EtiketGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CariSevkViewModel vm)
        {
            if (vm.SevkEtCommand.CanExecute(null))
            {
                vm.SevkEtCommand.Execute(null);
            }
        }
    }
}
