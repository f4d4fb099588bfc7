using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class MarketUretimView : UserControl
    {
        /// <summary>
        /// Content and behaviour come from its markup.
        /// </summary>
        public MarketUretimView()
        {
            InitializeComponent();
        }
    }
}
