/*
 * User control code-behind that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class SerbestUretimView : UserControl
    {
        public SerbestUretimView()
        {
            InitializeComponent();
        }
    }
}
