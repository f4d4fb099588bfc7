/*
 * Code-behind for a UserControl that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class IsEmriUretimView : UserControl
    {
        public IsEmriUretimView()
        {
            InitializeComponent();
        }
    }
}
