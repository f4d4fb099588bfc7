/*
 * Code-behind for an edit dialog that derives from BaseEditDialog and only loads its XAML.
 */
namespace IXVONOR.WPF.Views
{
    public partial class KaliteKoduEditView : BaseEditDialog
    {
        public KaliteKoduEditView()
        {
            InitializeComponent();
        }
    }
}
