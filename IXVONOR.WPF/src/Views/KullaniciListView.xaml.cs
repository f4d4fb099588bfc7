/*
 * Code-behind for the user list control that only loads its XAML.
 */
using IXVONOR.WPF.ViewModels;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class KullaniciListView : UserControl
    {
        public KullaniciListView()
        {
            InitializeComponent();
        }
    }
}
