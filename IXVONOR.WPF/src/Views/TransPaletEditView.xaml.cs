/*
 * Edit dialog for a trans palet record; its code-behind only builds the XAML content over
 * BaseEditDialog.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.Core.Entities;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Trans Palet Düzenleme Modal
    /// </summary>
    public partial class TransPaletEditView : BaseEditDialog
    {
        public TransPaletEditView()
        {
            InitializeComponent();
        }
    }
}
