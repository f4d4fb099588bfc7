/*
 * Edit dialog that only loads its XAML on top of BaseEditDialog.
 */
namespace IXVONOR.WPF.Views
{
    public partial class PlakaEditView : BaseEditDialog
    {
        public PlakaEditView()
        {
            InitializeComponent();
        }
    }
}
