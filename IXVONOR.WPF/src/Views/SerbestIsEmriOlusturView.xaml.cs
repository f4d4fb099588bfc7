/*
 * A user control whose constructor only calls InitializeComponent, with no code of its own.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class SerbestIsEmriOlusturView : UserControl
    {
        public SerbestIsEmriOlusturView()
        {
            InitializeComponent();
        }
    }
}
