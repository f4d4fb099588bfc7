/*
 * Edit dialog based on BaseEditDialog; the constructor only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisDetayEditView : BaseEditDialog
    {
        public SiparisDetayEditView()
        {
            InitializeComponent();
        }
    }
}
