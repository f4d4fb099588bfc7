/*
 * User control code-behind limited to loading its XAML-defined layout.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisPartileriView : UserControl
    {
        public SiparisPartileriView()
        {
            InitializeComponent();
        }
    }
}
