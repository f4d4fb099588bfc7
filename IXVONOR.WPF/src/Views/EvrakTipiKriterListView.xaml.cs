/*
 * User control code-behind that only loads its XAML markup, nothing else.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views;

public partial class EvrakTipiKriterListView : UserControl
{
    public EvrakTipiKriterListView()
    {
        InitializeComponent();
    }
}
