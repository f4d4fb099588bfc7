/*
 * Code-behind for an edit dialog built on BaseEditDialog that only loads its XAML content.
 */
using System.Windows.Controls;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.Views
{
    public partial class YetkiEditView : BaseEditDialog
    {
        public YetkiEditView()
        {
            InitializeComponent();
        }
    }
}
