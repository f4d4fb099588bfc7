/*
 * Modal customer picker that keeps the full list and refilters it with FuzzySearch on code and
 * title as the search text changes, rebinding the grid to the result. Double-clicking or the
 * select button confirms the grid selection, setting SelectedMusteri and a true DialogResult.
 * Cancel sets DialogResult to false. With nothing selected, a warning is shown and the window
 * stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Müşteri seçim diyaloğu.
    /// </summary>
    public partial class MusteriLookupWindow : Window
    {
        private readonly List<MusteriDisplayItem> _allMusteriler;
        private List<MusteriDisplayItem> _filteredMusteriler;

        public MusteriDisplayItem SelectedMusteri { get; private set; }

        public MusteriLookupWindow(IEnumerable<MusteriDisplayItem> musteriler)
        {
            InitializeComponent();

            // A null input becomes an empty list. The copy keeps later filtering independent of
            // the caller's collection.
            _allMusteriler = musteriler?.ToList() ?? new List<MusteriDisplayItem>();
            _filteredMusteriler = new List<MusteriDisplayItem>(_allMusteriler);
            MusterilerDataGrid.ItemsSource = _filteredMusteriler;

            Loaded += (s, e) => SearchTextBox.Focus();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var term = SearchTextBox.Text?.Trim();

            // A null code or title becomes an empty string, so the key selectors never return
            // null.
            _filteredMusteriler = IXVONOR.WPF.Helpers.FuzzySearch.Search(
                _allMusteriler,
                term,
                m => m.Kodu ?? "",
                m => m.Unvan ?? ""
            );

            // A new list is assigned each time, so the grid rebinds rather than tracking changes
            // in place.
            MusterilerDataGrid.ItemsSource = _filteredMusteriler;
        }

        private void MusterilerDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ConfirmSelection();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ConfirmSelection()
        {
            // A double-click with no row selected also reaches this check and shows the warning.
            if (MusterilerDataGrid.SelectedItem is MusteriDisplayItem selected)
            {
                SelectedMusteri = selected;
                DialogResult = true;
                Close();
            }
            else
            {
                BilgiMesajWindow.Goster(
                    "Seçim Gerekli",
                    "Lütfen listeden bir müşteri seçin.",
                    BilgiMesajWindow.BilgiTipi.Uyari
                );
            }
        }
    }
}
