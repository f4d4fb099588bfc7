/*
 * SeleEditView's own code only calls InitializeComponent; everything else comes from
 * BaseEditDialog.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.Services;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.Views
{
    public partial class SeleEditView : BaseEditDialog
    {
        public SeleEditView()
        {
            InitializeComponent();
        }
    }
}
