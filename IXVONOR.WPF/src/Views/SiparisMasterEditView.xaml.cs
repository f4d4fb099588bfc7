/*
 * Dialog code-behind, derived from BaseEditDialog, that only loads its XAML content.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisMasterEditView : BaseEditDialog
    {
        public SiparisMasterEditView()
        {
            InitializeComponent();
        }
    }
}
