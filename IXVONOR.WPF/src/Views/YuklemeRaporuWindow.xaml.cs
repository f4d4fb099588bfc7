using System.Windows;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Detay yükleme raporu penceresi.
    /// </summary>
    public partial class YuklemeRaporuWindow : Window
    {
        public YuklemeRaporuWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only Escape acts; other keys keep bubbling since e.Handled is never set.
        /// </summary>
        void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // ESC basılırsa pencereyi kapat
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        }
    }
}
