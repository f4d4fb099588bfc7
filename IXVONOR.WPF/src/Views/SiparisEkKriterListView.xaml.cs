/*
 * User control code-behind that does nothing beyond loading its XAML-defined layout when
 * constructed.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisEkKriterListView : UserControl
    {
        public SiparisEkKriterListView()
        {
            InitializeComponent();
        }
    }
}
