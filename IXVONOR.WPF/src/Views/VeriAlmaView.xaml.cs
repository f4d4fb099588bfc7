/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class VeriAlmaView : UserControl
    {
        public VeriAlmaView()
        {
            InitializeComponent();
        }
    }
}
