/*
 * Dashboard control with no code-behind logic; all behaviour comes from XAML.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
