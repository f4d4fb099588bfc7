/*
 * Dialog for picking one StokDto: it keeps the full list passed in, re-filters it with FuzzySearch
 * on every search change using StokKodu and StokAdi, and returns the chosen row in SelectedStok
 * with DialogResult true. Double-click and the select button share one confirmation path, and
 * cancel returns false with SelectedStok left null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class StokLookupWindow : Window
    {
        private readonly List<StokDto> _allStoklar;
        private List<StokDto> _filteredStoklar;

        /// <summary>
        /// Kullanıcının seçtiği stok.
        /// </summary>
        public StokDto SelectedStok { get; private set; }

        public StokLookupWindow(IEnumerable<StokDto> stoklar)
        {
            InitializeComponent();

            // A null argument becomes an empty list, so the grid and the search always have a
            // source.
            _allStoklar = stoklar?.ToList() ?? new List<StokDto>();
            _filteredStoklar = new List<StokDto>(_allStoklar);
            StoklarDataGrid.ItemsSource = _filteredStoklar;

            // Focus search box when window opens
            Loaded += (s, e) => SearchTextBox.Focus();
        }

        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var searchText = SearchTextBox.Text?.Trim();
            // Null StokKodu or StokAdi values are matched as empty strings.
            _filteredStoklar = FuzzySearch.Search(_allStoklar, searchText,
                s => s.StokKodu ?? "",
                s => s.StokAdi ?? "");
            StoklarDataGrid.ItemsSource = _filteredStoklar;
        }

        private void StoklarDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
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
            // With no selected row the dialog stays open and shows a warning instead of returning.
            if (StoklarDataGrid.SelectedItem is StokDto stok)
            {
                SelectedStok = stok;
                // SelectedStok is set before DialogResult, so it is ready when the caller's
                // ShowDialog returns true.
                DialogResult = true;
                Close();
            }
            else
            {
                BilgiMesajWindow.Goster("Seçim Gerekli", "Lütfen listeden bir malzeme seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
    }
}
