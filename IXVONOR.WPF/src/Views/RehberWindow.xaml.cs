/*
 * Shows a modal, searchable table of records and hands the row the user picks back in SeciliKayit.
 * The constructor copies the source into _tumKayitlar and builds grid columns from the column
 * list. It then runs Suz once, so the table and the counter are filled before the window appears.
 * Every change in AramaKutusu runs Suz again, which rebuilds _suzulmus from the full list through
 * FuzzySearch, using text read from the column values by reflection. Enter, a double click and the
 * select button all end in SecimiOnayla, which sets SeciliKayit and closes with DialogResult true;
 * the cancel button closes with false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Tablo halinde, aranabilir rehber penceresi. Filtreleme tek bir yerde yapılır (_tumKayitlar
    /// üzerinden, rehber kolonlarının değerlerine göre).
    /// </summary>
    public partial class RehberWindow : Window
    {
        /// <summary>
        /// Holds every non-null source item and is fixed at construction; each search starts from
        /// this full list, never from the previous result.
        /// </summary>
        private readonly List<object> _tumKayitlar;
        /// <summary>
        /// Each entry pairs a header with a dotted property path; a null or blank path means the
        /// row object itself, and the same paths drive both the grid bindings and the search text.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _kolonlar;   // Başlık -> Özellik (boşsa ToString)
        private List<object> _suzulmus;                                  // şu an tabloda gösterilen

        public object SeciliKayit { get; private set; }

        public RehberWindow(string baslik, IEnumerable kaynak, IList<KeyValuePair<string, string>> kolonlar,
                            string bosMesaj = null)
        {
            InitializeComponent();
            Title = string.IsNullOrWhiteSpace(baslik) ? "Rehber" : baslik + " — Rehber";

            // A null source gives an empty list, and null items are dropped.
            _tumKayitlar = kaynak?.Cast<object>().Where(x => x != null).ToList() ?? new List<object>();
            // With no column list, one column is made whose header is the title (or "Kayıt") and
            // whose path is null, so rows show and search by ToString.
            _kolonlar = (kolonlar == null || kolonlar.Count == 0)
                ? new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(baslik ?? "Kayıt", null) }
                : kolonlar.ToList();

            KolonlariKur();

            // Ekran, neden boş olduğunu söyleyebilir (ör. "önce şu seçimi yapın") — verilmemişse nötr metin.
            if (!string.IsNullOrWhiteSpace(bosMesaj)) BosMesaj.Text = bosMesaj;

            // Fills the grid, selection, empty message and counter for the initial state with no
            // search text.
            Suz(null);

            // Açılır açılmaz aramaya düş — kullanıcı doğrudan yazmaya başlayabilsin.
            Loaded += (s, e) => AramaKutusu.Focus();
        }

        private void KolonlariKur()
        {
            KayitGrid.Columns.Clear();
            // Son kolon her zaman esneyen — tablo pencereyi doldursun, boş kalmasın.
            for (int i = 0; i < _kolonlar.Count; i++)
            {
                var kolon = _kolonlar[i];
                // A "." binding ties the cell to the row object itself instead of one of its
                // properties.
                var binding = string.IsNullOrWhiteSpace(kolon.Value)
                    ? new Binding(".")                  // ToString
                    : new Binding(kolon.Value);          // "Stok.StokKodu" gibi yolu girilen alan

                KayitGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = kolon.Key,
                    Binding = binding,
                    Width = i == _kolonlar.Count - 1 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(1, DataGridLengthUnitType.Auto)
                });
            }
        }

        /// <summary>
        /// Arama: kayıtların yalnız rehber kolonlarındaki değerleri birleştirilip FuzzySearch'e verilir.
        /// </summary>
        private void Suz(string arama)
        {
            // The text searched for each record comes from AramaMetni, so only the configured
            // columns can match.
            _suzulmus = FuzzySearch.Search(_tumKayitlar, arama, x => AramaMetni(x));

            KayitGrid.ItemsSource = _suzulmus;
            // Selecting the first row lets Enter confirm the top match without the user touching
            // the grid.
            if (_suzulmus.Count > 0)
                KayitGrid.SelectedIndex = 0;

            bool bos = _suzulmus.Count == 0;
            BosMesaj.Visibility = bos ? Visibility.Visible : Visibility.Collapsed;
            KayitGrid.Visibility = bos ? Visibility.Collapsed : Visibility.Visible;

            // For example, 3 matches out of 10 records shows "3 / 10 kayıt", while an unfiltered
            // list of 10 shows "10 kayıt".
            DurumMetni.Text = _tumKayitlar.Count == _suzulmus.Count
                ? $"{_suzulmus.Count} kayıt"
                : $"{_suzulmus.Count} / {_tumKayitlar.Count} kayıt";
        }

        private string AramaMetni(object kayit)
        {
            if (kayit == null) return "";
            // Blank column values are skipped so they add no stray spaces; columns with values
            // "A1" and "Vida" give "A1 Vida".
            var degerler = _kolonlar.Select(k => Deger(kayit, k.Value)).Where(v => !string.IsNullOrEmpty(v));
            string metin = string.Join(" ", degerler);
            // If every column is empty, the record can still match on its ToString.
            return string.IsNullOrWhiteSpace(metin) ? kayit.ToString() ?? "" : metin;
        }

        /// <summary>"Stok.StokKodu" gibi noktalı yol girilen alanı yansıtarak okur; yoksa ToString.</summary>
        private static string Deger(object kayit, string yol)
        {
            if (kayit == null) return "";
            if (string.IsNullOrWhiteSpace(yol)) return kayit.ToString() ?? "";

            object current = kayit;
            // For "Stok.StokKodu", the Stok property is read from the record, then StokKodu from
            // that value; names match case-insensitively.
            foreach (var parca in yol.Split('.'))
            {
                // A null anywhere along the path yields "" instead of throwing.
                if (current == null) return "";
                var prop = current.GetType().GetProperty(parca, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null) return "";
                // A getter that throws counts as an empty value, so one bad record cannot break
                // the search.
                try { current = prop.GetValue(current, null); }
                catch { return ""; }
            }
            return current?.ToString() ?? "";
        }

        private void AramaKutusu_TextChanged(object sender, TextChangedEventArgs e)
        {
            Suz(AramaKutusu.Text?.Trim());
        }

        private void AramaKutusu_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SecimiOnayla();
                e.Handled = true;
                return;
            }

            // Ok tuşlarıyla listede gez (odak aramada kaldığı için tuşu biz yakalıyoruz).
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                if (_suzulmus.Count == 0) return;
                // The step is clamped to the first and last rows; with no selection (-1), Up gives
                // -2, which is clamped to 0.
                int yeni = KayitGrid.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                if (yeni < 0) yeni = 0;
                if (yeni >= _suzulmus.Count) yeni = _suzulmus.Count - 1;
                KayitGrid.SelectedIndex = yeni;
                KayitGrid.ScrollIntoView(KayitGrid.SelectedItem);
                // Marked handled so the text box does not also move its caret on the same key.
                e.Handled = true;
            }
        }

        private void KayitGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            SecimiOnayla();
            // Marked handled so the grid does not also move the selection down, which DataGrid
            // does by default on Enter.
            e.Handled = true;
        }

        private void KayitGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SecimiOnayla();
        }

        private void Sec_Click(object sender, RoutedEventArgs e)
        {
            SecimiOnayla();
        }

        private void Vazgec_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller that no record was chosen; SeciliKayit stays null.
            DialogResult = false;
            Close();
        }

        private void SecimiOnayla()
        {
            // Tabloda seçili satır alınır; seçim yoksa kullanıcı uyarılır.
            object secili = KayitGrid.SelectedItem;
            // Without a selected row, the window stays open after the warning.
            if (secili == null)
            {
                BilgiMesajWindow.Goster("Seçim Gerekli", "Lütfen listeden bir kayıt seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // SeciliKayit is set before DialogResult, so the caller can read it as soon as
            // ShowDialog returns true.
            SeciliKayit = secili;
            DialogResult = true;
            Close();
        }
    }
}
