using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İş emri detay ekranı.
    /// </summary>
    public partial class IsEmriDetayView : UserControl
    {
        public IsEmriDetayView()
        {
            // Layout and bindings come from the XAML loaded by InitializeComponent.
            InitializeComponent();
        }
    }
}
