/*
 * A window whose constructor only calls InitializeComponent and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Threading;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class RenkEkleWindow : Window
    {
        public RenkEkleWindow()
        {
            InitializeComponent();
        }

    }
}
