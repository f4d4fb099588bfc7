/*
 * User control code-behind that only loads its XAML-defined layout on construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisOlusturView : UserControl
    {
        public SiparisOlusturView()
        {
            InitializeComponent();
        }
    }
}
