/*
 * User control code-behind that only loads its XAML-defined content.
 */
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SezonListView : UserControl
    {
        public SezonListView()
        {
            InitializeComponent();
        }
    }
}
