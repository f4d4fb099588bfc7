/*
 * Builds one printable WPF visual per split-pallet label and passes each to the shared label
 * printer. PaletBozmaEtiketModel adds a role and a GGN lot to the finished-product label fields.
 * BuildVisual stacks a bordered 90×170 mm card from top to bottom: title, role, a caption/value
 * grid of the non-blank fields, an optional user line, a barcode with the number in large digits,
 * a QR code and record info. It then forces layout at that fixed size. Yazdir walks the list and
 * prints each visual under a job name built from the label number.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Palet bozmada oluşan yeni etiketin verisi: bitmiş ürün etiketiyle aynı 90×170 mm
    /// içerik, artı etiketin rolü (ALINAN / KALAN) ve GGN lot kodu.
    /// </summary>
    public class PaletBozmaEtiketModel : BitmisUrunEtiketModel
    {
        /// <summary>
        /// Shown in parentheses under the title. When it is blank the line is still added with
        /// empty text, so its spacing stays.
        /// </summary>
        public string Rol { get; set; }
        /// <summary>
        /// Printed as the "GGN Lot" grid row, which is left out when this is blank.
        /// </summary>
        public string GgnLot { get; set; }
    }

    /// <summary>
    /// Palet Bozma etiketi (90×170 mm, barkod + QR).
    /// </summary>
    public static class PaletBozmaEtiketYazici
    {
        /// <summary>
        /// Returns false without printing when the list is null or empty. Otherwise it builds and
        /// prints each label in list order and returns true once the loop ends.
        /// </summary>
        public static bool Yazdir(IList<PaletBozmaEtiketModel> etiketler)
        {
            if (etiketler == null || etiketler.Count == 0) return false;
            foreach (var m in etiketler)
                EtiketYaziciOrtak.Yazdir(BuildVisual(m),
                    $"Palet Bozma Etiket {m.EtiketNo}");
            return true;
        }

        /// <summary>
        /// Converts millimetres to WPF device-independent units at 96 per inch. For example, 90 mm
        /// gives 90 × 96 / 25.4 ≈ 340.2 and 170 mm gives ≈ 642.5.
        /// </summary>
        private static double Mm(double mm) => mm * 96.0 / 25.4;

        public static Visual BuildVisual(PaletBozmaEtiketModel m)
        {
            // The outer card has a fixed size, so content that runs past 170 mm is not given more
            // room; the 4 mm padding is ≈ 15.1 units.
            var root = new Border
            {
                Width = Mm(90),
                Height = Mm(170),
                Padding = new Thickness(Mm(4)),
                Background = Brushes.White,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1.5)
            };

            var panel = new StackPanel { Margin = new Thickness(2) };

            // Başlık
            panel.Children.Add(new TextBlock
            {
                Text = "PALET BOZMA",
                FontWeight = FontWeights.Bold,
                FontSize = 18,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            });

            // 2. Satır: rol
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(m.Rol) ? "" : "(" + m.Rol + ")",
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Foreground = Brushes.DimGray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The caption column has a fixed width of 100 units, and the star column gives the
            // values all the remaining width so long values wrap.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Captured by the local Satir function and raised only when a row is actually added,
            // so skipped blank fields leave no empty grid rows.
            int row = 0;
            // Rows appear in the order of these calls, and each row is skipped when its value is
            // null or whitespace.
            Satir("Etiket No", m.EtiketNo.ToString(), bold: true, fs: 13.5);
            // The null-conditional makes a missing linked label number null, so Satir drops the
            // row.
            Satir("Bağlı Etiket", m.BagliEtiketNo?.ToString());
            Satir("Stok Kodu", m.StokKodu, bold: true);
            Satir("Stok Adı", m.StokAdi, bold: true);
            // N0 rounds to a whole number with culture-dependent group separators; for example,
            // 1234.6 shows as "1,235" under en-US.
            Satir("Miktar", $"{m.Miktar:N0}", bold: true, fs: 13.5);
            Satir("Net Ağırlık", $"{m.NetAgirlik:N2} kg");
            Satir("Dara", $"{m.Dara:N2} kg");
            Satir("Brüt Ağırlık", $"{m.BrutAgirlik:N2} kg");
            Satir("Parti", m.Parti, bold: true);
            Satir("GGN Lot", m.GgnLot);
            Satir("Bölge", m.Bolge);
            Satir("Kalite", m.Kalite);
            Satir("Çeşit", m.Cesit);
            Satir("Üretici", m.Uretici);
            Satir("Depo", m.Depo);
            Satir("Sezon", m.Sezon);
            Satir("Müşteri Kodu", m.MusteriKodu, bold: true);
            Satir("Müşteri", m.MusteriUnvan);
            // Day.month.year with a 24-hour time, for example 05.03.2024 14:07, regardless of
            // culture order.
            Satir("Tarih", m.Tarih.ToString("dd.MM.yyyy HH:mm"));
            Satir("Açıklama", m.Aciklama);
            panel.Children.Add(g);

            // Adds one Auto-height row in which the caption is always bold and the value is bold
            // only when asked. Both cells use the same font size, and the value wraps inside the
            // star column.
            void Satir(string cap, string val, bool bold = false, double fs = 12)
            {
                if (string.IsNullOrWhiteSpace(val)) return;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var a = new TextBlock
                {
                    Text = cap + ":",
                    FontWeight = FontWeights.Bold,
                    FontSize = fs,
                    Foreground = Brushes.Black,
                    Margin = new Thickness(0, 0.5, 0, 0.5)
                };
                Grid.SetRow(a, row);
                Grid.SetColumn(a, 0);
                g.Children.Add(a);
                var b = new TextBlock
                {
                    Text = val,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = fs,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0.5, 0, 0.5)
                };
                Grid.SetRow(b, row);
                Grid.SetColumn(b, 1);
                g.Children.Add(b);
                row++;
            }

            // 1D barkod (Code 39) + büyük rakamlar
            var etiketNo = m.EtiketNo.ToString();
            // The optional user line sits between the field grid and the barcode.
            if (!string.IsNullOrWhiteSpace(m.KullaniciAdi))
            {
                // İşlemi yapan kullanıcı
                panel.Children.Add(new TextBlock
                {
                    Text = "İşlemi Yapan: " + m.KullaniciAdi,
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            // The barcode is drawn from the label number at a height of 15 mm (≈ 56.7 units).
            var barkod = BarkodHelper.Code39(etiketNo, Mm(15), 1.7);
            barkod.Margin = new Thickness(0, 10, 0, 1);
            panel.Children.Add(barkod);
            panel.Children.Add(new TextBlock
            {
                Text = etiketNo,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 4)
            });

            // QR (etiket numarası)
            var qr = QrKodHelper.Gorsel(etiketNo, Mm(32));
            // Gorsel returns null for blank text or a failed QR generation, and the label is then
            // printed without a QR code.
            if (qr != null)
            {
                qr.Margin = new Thickness(0, 2, 0, 0);
                panel.Children.Add(qr);
            }

            // Kayıt / güncelleme bilgisi
            if (!string.IsNullOrWhiteSpace(m.KayitBilgisi))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = m.KayitBilgisi,
                    FontSize = 8,
                    Foreground = Brushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            // The visual is never hosted in a window, so measure, arrange and layout are forced
            // here at the card size; without this it would have no rendered size when it is
            // printed.
            root.Child = panel;
            root.Measure(new Size(root.Width, root.Height));
            root.Arrange(new Rect(new Size(root.Width, root.Height)));
            root.UpdateLayout();
            return root;
        }
    }
}
