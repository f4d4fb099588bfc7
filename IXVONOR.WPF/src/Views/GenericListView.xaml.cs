/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class GenericListView : UserControl
    {
        public GenericListView()
        {
            InitializeComponent();
        }
    }
}
