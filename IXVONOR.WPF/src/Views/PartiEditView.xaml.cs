/*
 * Edit dialog that only loads its XAML on top of BaseEditDialog.
 */
namespace IXVONOR.WPF.Views
{
    public partial class PartiEditView : BaseEditDialog
    {
        public PartiEditView()
        {
            InitializeComponent();
        }
    }
}
