/*
 * Modal list from which one season is chosen; SecilenSezon carries the choice back to the caller
 * after ShowDialog. Double-click and the select button confirm by setting DialogResult to true,
 * which also closes the window, while cancel sets it to false.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SezonSecimWindow : Window
    {
        /// <summary>
        /// Follows the list selection as it changes, so it can hold a value even after a cancel;
        /// callers should check the dialog result first.
        /// </summary>
        public SezonDisplayItem SecilenSezon { get; private set; }

        public SezonSecimWindow(IEnumerable sezonlar, SezonDisplayItem mevcut)
        {
            InitializeComponent();
            SezonListe.ItemsSource = sezonlar;

            // Preselects the caller's current season so the list opens on it.
            if (mevcut != null)
                SezonListe.SelectedItem = mevcut;
        }

        private void SezonListe_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item that is not a SezonDisplayItem, resets this to null.
            SecilenSezon = SezonListe.SelectedItem as SezonDisplayItem;
        }

        private void SezonListe_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var secili = SezonListe.SelectedItem as SezonDisplayItem;
            // Double-clicking with nothing selected does nothing and the window stays open.
            if (secili != null)
            {
                SecilenSezon = secili;
                DialogResult = true;
            }
        }

        private void Sec_Click(object sender, RoutedEventArgs e)
        {
            var secili = SezonListe.SelectedItem as SezonDisplayItem;

            if (secili != null)
            {
                SecilenSezon = secili;
                DialogResult = true;
            }
            else
            {
                // With nothing selected the window stays open and a warning is shown instead.
                BilgiMesajWindow.Goster("Sezon Seçilmedi", "Lütfen listeden bir sezon seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Iptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
