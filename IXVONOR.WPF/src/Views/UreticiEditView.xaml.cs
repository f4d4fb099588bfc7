/*
 * Edit dialog for an üretici record; its code-behind only builds the XAML content over
 * BaseEditDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Üretici Düzenleme Modal
    /// </summary>
    public partial class UreticiEditView : BaseEditDialog
    {
        public UreticiEditView()
        {
            InitializeComponent();
        }
    }
}
