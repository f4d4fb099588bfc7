/*
 * Edit dialog built on BaseEditDialog that only loads its XAML.
 */
using System.Windows;

namespace IXVONOR.WPF.Views;

public partial class BolgeEditView : BaseEditDialog
{
    public BolgeEditView()
    {
        InitializeComponent();
    }
}
