/*
 * User control code-behind that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class HalUretimView : UserControl
    {
        public HalUretimView()
        {
            InitializeComponent();
        }
    }
}
