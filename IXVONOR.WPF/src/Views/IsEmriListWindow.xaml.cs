/*
 * Code-behind that only loads the window's XAML and holds no logic of its own.
 */
namespace IXVONOR.WPF.Views
{
    public partial class IsEmriListWindow
    {
        public IsEmriListWindow()
        {
            InitializeComponent();
        }
    }
}
