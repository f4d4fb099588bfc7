using System.Collections.ObjectModel;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Yan menüdeki bir giriş: başlık, ikon adı (PackIconKind), yetki kodu ve tıklanınca çalışan komut.
    /// </summary>
    public class NavigationItem
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        /// <summary>Bilgi amaçlı yetki kodu; görünürlüğü menüyü kuran kod IsVisible ile belirler.</summary>
        public string Permission { get; set; }
        public ICommand Command { get; set; }
        public bool IsVisible { get; set; }
    }

    /// <summary>
    /// Menü grubu. Bir grup başka bir grubun Items listesine alt grup olarak da eklenebilir.
    /// </summary>
    public class NavigationGroup : NavigationItem
    {
        public ObservableCollection<NavigationItem> Items { get; } = new ObservableCollection<NavigationItem>();
    }
}
