/*
 * Code-behind for a UserControl that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class KioskIslemlerView : UserControl
    {
        public KioskIslemlerView()
        {
            InitializeComponent();
        }
    }
}
