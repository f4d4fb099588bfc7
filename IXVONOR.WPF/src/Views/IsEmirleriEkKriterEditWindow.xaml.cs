using System.Windows;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İş emri ek kriter kaydı için açılan düzenleme penceresi.
    /// </summary>
    public partial class IsEmirleriEkKriterEditWindow : Window
    {
        public IsEmirleriEkKriterEditWindow()
        {
            // The window is built from its XAML; no DataContext is set here.
            InitializeComponent();
        }
    }
}
