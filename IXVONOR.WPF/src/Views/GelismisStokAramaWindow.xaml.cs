/*
 * Modal picker that lists stock items sorted by StokAdi and narrows them as the user types.
 * _tumStoklar holds the full sorted list and is never changed. Each keystroke clears
 * _filtrelenmis, the collection bound to the grid, refills it with the matches and refreshes the
 * count text. Selecting a row sets SeciliStok. A double-click or the select button closes with
 * DialogResult true, so the caller reads SeciliStok only after a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class GelismisStokAramaWindow : Window
    {
        private readonly List<IXVONOR.WPF.ViewModels.StokDto> _tumStoklar;
        private readonly ObservableCollection<IXVONOR.WPF.ViewModels.StokDto> _filtrelenmis;

        public IXVONOR.WPF.ViewModels.StokDto? SeciliStok { get; private set; }

        public GelismisStokAramaWindow(IEnumerable<IXVONOR.WPF.ViewModels.StokDto> stoklar)
        {
            InitializeComponent();

            // A null input becomes an empty list. Sorting once here keeps every filtered result in
            // name order.
            _tumStoklar = (stoklar ?? Enumerable.Empty<IXVONOR.WPF.ViewModels.StokDto>())
                .OrderBy(s => s.StokAdi)
                .ToList();

            _filtrelenmis = new ObservableCollection<IXVONOR.WPF.ViewModels.StokDto>(_tumStoklar);
            StokDataGrid.ItemsSource = _filtrelenmis;
            SayacGuncelle();

            Loaded += (s, e) => AramaTextBox.Focus();
        }

        private void AramaTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Search ignores case because both the query and each item's text are lowered with the
            // current culture.
            var arama = AramaTextBox.Text?.Trim().ToLower();

            _filtrelenmis.Clear();

            IEnumerable<IXVONOR.WPF.ViewModels.StokDto> filtreli;

            if (string.IsNullOrWhiteSpace(arama))
            {
                filtreli = _tumStoklar;
            }
            else
            {
                // Every whitespace-separated token must appear somewhere in code plus name, in any
                // order. For example, with code "ELM-12" and name "Elma Kasa", the text is "elm-12
                // elma kasa", so the query "kasa 12" matches.
                var tokenlar = arama.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                filtreli = _tumStoklar.Where(st =>
                {
                    var metin = (st.StokKodu + " " + st.StokAdi).ToLower();
                    return tokenlar.All(t => metin.Contains(t));
                });
            }

            foreach (var s in filtreli)
                _filtrelenmis.Add(s);

            SayacGuncelle();
        }

        private void SayacGuncelle()
        {
            SayacText.Text = $"{_filtrelenmis.Count} stok listeleniyor";
        }

        private void StokDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Single-click selection only records the item for the select button. The double-click
            // handler reads SelectedItem itself.
            SeciliStok = StokDataGrid.SelectedItem as IXVONOR.WPF.ViewModels.StokDto;
        }

        private void StokDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (StokDataGrid.SelectedItem is IXVONOR.WPF.ViewModels.StokDto stok)
            {
                SeciliStok = stok;
                DialogResult = true;
                Close();
            }
        }

        private void SecButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the window stays open and shows a warning instead of closing.
            if (SeciliStok == null)
            {
                BilgiMesajWindow.Goster("Uyarı", "Lütfen bir stok seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void IptalButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
