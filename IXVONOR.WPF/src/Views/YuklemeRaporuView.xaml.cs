/*
 * Code-behind for a report control whose close button closes whichever window hosts it.
 */
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class YuklemeRaporuView : UserControl
    {
        public YuklemeRaporuView()
        {
            InitializeComponent();
        }

        void Kapat_Click(object sender, RoutedEventArgs e)
        {
            // Pencere kontrolünü parent Window'a kadar bul ve kapat.
            var pencere = Window.GetWindow(this);
            // When the control is not inside a window, GetWindow yields null and nothing is
            // closed.
            pencere?.Close();
        }
    }
}
