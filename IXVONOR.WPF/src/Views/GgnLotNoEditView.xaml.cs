/*
 * Code-behind for an edit dialog derived from BaseEditDialog. It only loads the XAML layout and
 * adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Interaction logic for GgnLotNoEditView.xaml
    /// </summary>
    public partial class GgnLotNoEditView : BaseEditDialog
    {
        public GgnLotNoEditView()
        {
            InitializeComponent();
        }
    }
}
