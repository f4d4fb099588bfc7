/*
 * Builds an off-screen WPF visual for a customer shipment slip that is 90 mm wide and grows taller
 * with the item count. TabloSatirlari turns the model's lines into string rows: a header, one row
 * per item, and a totals row. BuildVisual stacks a title, a caption/value info grid, those rows,
 * signature lines, a Code 39 barcode and QR code of the document number, and an optional record
 * line. The visual is measured and arranged before it is returned, so the caller can print it
 * without placing it in a window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Cari sevk belgesi (90 mm genişlik, satır sayısına göre uzayan termal belge): müşteri
    /// bilgileri, etiket kalemleri tablosu, toplamlar, evrak numarasının barkodu ve QR kodu.
    /// Önizleme penceresinden EtiketYaziciOrtak ile basılır.
    /// </summary>
    public static class CariSevkBelgeYazici
    {
        /// <summary>
        /// Converts millimetres to WPF units at 96 units per inch and 25.4 mm per inch; 90 mm gives
        /// about 340.2 units.
        /// </summary>
        private static double Mm(double mm) { return mm * 96.0 / 25.4; }

        /// <summary>
        /// Tablonun satırları: başlık, her kalem için (sıra + etiket no, stok kodu ve adı,
        /// miktar birim, net kg) ve en sonda toplam satırı.
        /// </summary>
        public static List<string[]> TabloSatirlari(CariSevkBelgeModel m)
        {
            // A null model or a null line list yields only the header and a zero totals row.
            var satirlar = m?.Satirlar ?? new List<CariSevkBelgeSatiri>();
            // The result always has the header first and the totals last, so it has at least two
            // rows; BuildVisual relies on this when it reads the first and last rows and counts
            // items as Count - 2.
            var liste = new List<string[]> { new[] { "Etiket", "Stok", "Miktar", "Net kg" } };
            int sira = 0;
            foreach (var s in satirlar)
            {
                sira++;
                // The stock cell puts the code, the name and 'Parti:' on separate lines and leaves
                // out any blank part.
                string stok = s.StokKodu + (string.IsNullOrWhiteSpace(s.StokAdi) ? "" : "\n" + s.StokAdi)
                              + (string.IsNullOrWhiteSpace(s.Parti) ? "" : "\nParti: " + s.Parti);
                // Numbers use the current culture with two decimals, and TrimEnd drops the
                // trailing space when Birim is empty; 12.5 with no unit gives "12,50" under
                // Turkish culture.
                liste.Add(new[] { $"{sira}. {s.EtiketNo}", stok, $"{s.Miktar:N2} {s.Birim}".TrimEnd(), $"{s.NetAgirlik:N2}" });
            }
            // At this point sira equals the item count; gross weight goes under Miktar and net
            // weight under Net kg, and with no items the row reads "Kalem: 0" with zero sums.
            liste.Add(new[] { $"Kalem: {sira}", "", $"Brüt: {satirlar.Sum(s => s.BrutAgirlik):N2}", $"{satirlar.Sum(s => s.NetAgirlik):N2}" });
            return liste;
        }

        /// <summary>
        /// Needs a non-null model, because the height and info rows read its fields directly.
        /// </summary>
        public static Visual BuildVisual(CariSevkBelgeModel m)
        {
            var tablo = TabloSatirlari(m);

            // Yükseklik içerikten: başlık bölümü 75 mm, kalem başına 9 mm, alt bölüm 55 mm, en az 120 mm.
            double h = 75 + (tablo.Count - 2) * 9 + 55;
            // Height in mm comes from the row count: three items give 5 rows, so 75 + 3 × 9 + 55 =
            // 157 mm, and 162 mm when a record line is printed.
            if (!string.IsNullOrWhiteSpace(m.KayitBilgisi)) h += 5;
            if (h < 120) h = 120;
            var root = new Border
            {
                Width = Mm(90), Height = Mm(h), Padding = new Thickness(Mm(4)),
                Background = Brushes.White, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1.5)
            };
            var sp = new StackPanel { Margin = new Thickness(2) };
            sp.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(m.Baslik) ? "CARİ SEVK" : m.Baslik,
                FontWeight = FontWeights.Bold, FontSize = 18, Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2)
            });
            sp.Children.Add(new TextBlock
            {
                Text = "SEVK BELGESİ", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = Brushes.DimGray,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6)
            });

            var ust = new Grid();
            // The caption column has a fixed width of 78 units; values take the rest of the width
            // and wrap, so a long name makes its row taller.
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int urow = 0;
            // Adds one caption/value row and skips blank values; urow is shared across calls, so
            // the rows stay contiguous and match the entries actually shown.
            void Bilgi(string cap, string val, bool bold = false)
            {
                if (string.IsNullOrWhiteSpace(val)) return;
                ust.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var a = new TextBlock { Text = cap + ":", FontWeight = FontWeights.Bold, FontSize = 11.5, Foreground = Brushes.Black };
                Grid.SetRow(a, urow); Grid.SetColumn(a, 0); ust.Children.Add(a);
                var b = new TextBlock
                {
                    Text = val, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = 11.5,
                    Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap
                };
                Grid.SetRow(b, urow); Grid.SetColumn(b, 1); ust.Children.Add(b);
                urow++;
            }
            Bilgi("Evrak No", m.EvrakNo.ToString(), true);
            Bilgi("Evrak Tipi", m.EvrakTipiAdi);
            Bilgi("Müşteri Kodu", m.MusteriKodu, true);
            Bilgi("Müşteri", m.MusteriUnvan);
            Bilgi("İl", m.MusteriIl);
            Bilgi("Vergi No", m.MusteriVergiNo);
            Bilgi("Telefon", m.MusteriTelefon);
            Bilgi("Tarih", m.Tarih.ToString("dd.MM.yyyy HH:mm"));
            sp.Children.Add(ust);

            // Each table row is its own Grid with the same 1.3 : 2.2 : 1.1 : 0.9 star widths, so
            // columns line up across rows; the stock column gets 2.2 of 5.5, or 40%.
            Grid TabloSatir(string[] hucreler, bool kalin)
            {
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
                for (int i = 0; i < hucreler.Length; i++)
                {
                    var tb = new TextBlock
                    {
                        Text = hucreler[i], FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
                        FontSize = kalin ? 10.5 : 10, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap,
                        TextAlignment = i >= 2 ? TextAlignment.Right : TextAlignment.Left, Margin = new Thickness(1)
                    };
                    Grid.SetColumn(tb, i); g.Children.Add(tb);
                }
                return g;
            }
            sp.Children.Add(new Border { Height = 1.2, Background = Brushes.Black, Margin = new Thickness(0, 5, 0, 3) });
            sp.Children.Add(TabloSatir(tablo[0], true));
            sp.Children.Add(new Border { Height = 0.7, Background = Brushes.Gray, Margin = new Thickness(0, 1, 0, 1) });
            // Skips the header and the totals row; with no items the loop body never runs.
            for (int i = 1; i < tablo.Count - 1; i++) sp.Children.Add(TabloSatir(tablo[i], false));
            sp.Children.Add(new Border { Height = 1.2, Background = Brushes.Black, Margin = new Thickness(0, 3, 0, 3) });
            sp.Children.Add(TabloSatir(tablo[tablo.Count - 1], true));

            if (!string.IsNullOrWhiteSpace(m.KullaniciAdi))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = "İşlemi Yapan: " + m.KullaniciAdi, FontSize = 10.5, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            sp.Children.Add(new TextBlock
            {
                Text = "Teslim Eden: ____________     Teslim Alan: ____________", FontSize = 9.5,
                Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0)
            });

            // Barkod ve QR evrak numarasını taşır.
            string kod = m.EvrakNo.ToString();
            // Bars are 13 mm tall with 1.5-unit narrow modules, and BarkodHelper computes the
            // barcode's width from the encoded text.
            var bar = BarkodHelper.Code39(kod, Mm(13), 1.5);
            bar.Margin = new Thickness(0, 8, 0, 1);
            sp.Children.Add(bar);
            sp.Children.Add(new TextBlock
            {
                Text = kod, FontSize = 13, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 3)
            });
            var qr = QrKodHelper.Gorsel(kod, Mm(24));
            // When QrKodHelper.Gorsel returns null, the QR code is left out.
            if (qr != null) { qr.Margin = new Thickness(0, 2, 0, 0); sp.Children.Add(qr); }
            if (!string.IsNullOrWhiteSpace(m.KayitBilgisi))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = m.KayitBilgisi, FontSize = 8, Foreground = Brushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            root.Child = sp;
            // The tree is never placed in a window, so layout has to be forced here; without
            // Measure, Arrange and UpdateLayout the children would have no size or position when
            // printed.
            root.Measure(new Size(root.Width, root.Height));
            root.Arrange(new Rect(new Size(root.Width, root.Height)));
            root.UpdateLayout();
            return root;
        }
    }
}
