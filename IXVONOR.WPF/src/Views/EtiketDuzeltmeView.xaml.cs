/*
 * Hosts the EtiketDuzeltme screen: one handler closes the containing window, and another runs the
 * view model's OnizleYazdirCommand when the movement grid is double-clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views;

public partial class EtiketDuzeltmeView : UserControl
{
    public EtiketDuzeltmeView()
    {
        InitializeComponent();
    }

    private void Kapat_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not in a window, and then nothing is closed.
        Window.GetWindow(this)?.Close();
    }

    /// <summary>
    /// The double-click does nothing unless the DataContext is an EtiketDuzeltmeViewModel and
    /// OnizleYazdirCommand.CanExecute allows it.
    /// </summary>
    private void HareketGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is EtiketDuzeltmeViewModel vm)
        {
            if (vm.OnizleYazdirCommand.CanExecute(null))
            {
                vm.OnizleYazdirCommand.Execute(null);
            }
        }
    }
}
