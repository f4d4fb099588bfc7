/*
 * RenkEditView's own code only calls InitializeComponent; everything else comes from
 * BaseEditDialog.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.Services;

namespace IXVONOR.WPF.Views
{
    public partial class RenkEditView : BaseEditDialog
    {
        public RenkEditView()
        {
            InitializeComponent();
        }
    }
}
