using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İş emri ek kriterlerinin listelendiği ekran.
    /// </summary>
    public partial class IsEmirleriEkKriterListView : UserControl
    {
        public IsEmirleriEkKriterListView()
        {
            // Layout and bindings come from the XAML loaded by InitializeComponent.
            InitializeComponent();
        }
    }
}
