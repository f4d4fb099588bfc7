/*
 * User control code-behind whose constructor does nothing beyond loading the XAML-defined layout
 * and its named elements.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using IXVONOR.Core.Entities;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisView : UserControl
    {
        public SiparisView()
        {
            InitializeComponent();
        }
    }
}
