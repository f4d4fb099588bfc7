/*
 * Edit dialog for a logistics company, built on BaseEditDialog, with no logic added here.
 */
using System.Windows;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class LojistikFirmaEditView : BaseEditDialog
    {
        public LojistikFirmaEditView()
        {
            InitializeComponent();
        }
    }
}
