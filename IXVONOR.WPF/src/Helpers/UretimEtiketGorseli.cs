/*
 * Builds in code the WPF element tree for a 90 by 170 mm production label from a flat Model. A
 * white bordered stack holds, from top to bottom: an optional framed box of order references, a
 * title, and a two-column grid of caption/value rows. Below these comes either a Code 39 barcode
 * with the large label number and an optional QR image, or a placeholder note when no label number
 * exists. Optional record info and a fixed footer line come last. Empty or non-positive fields are
 * dropped rather than shown blank, so the set of rows varies with the data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IXVONOR.WPF.Helpers
{
    public static class UretimEtiketGorseli
    {
        /// <summary>
        /// 90 mm ile 170 mm ölçülerinde termal etiket görsel elementi üretir.
        /// </summary>
        public static FrameworkElement BuildVisual(Model m)
        {
            // WPF measures in device-independent units of 1/96 inch, and an inch is 25.4 mm. So 90
            // mm becomes 90 * 96 / 25.4 ≈ 340.2 units, and 170 mm about 642.5.
            double Mm(double mm) => mm * 96.0 / 25.4;

            // Weights of zero or less return null, which makes bajla skip the row. A weight of
            // 12.5 is shown as "12.50 kg", using the current culture's decimal separator.
            string Kg(double v) => v > 0 ? $"{v:F2} kg" : null;

            // The 10-unit padding and 1.5-unit border sit inside the fixed size, so the content
            // area is narrower than 340 units.
            var border = new Border
            {
                Width = Mm(90),
                Height = Mm(170),
                Padding = new Thickness(10),
                Background = Brushes.White,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1.5)
            };

            var panel = new StackPanel();

            // Üretim emri / sipariş / müşteri / parti kutusu — en üste, en belirgin konumda
            bool hasOpsRef = !string.IsNullOrWhiteSpace(m.IsEmriNo)
                          || !string.IsNullOrWhiteSpace(m.SiparisNo)
                          || !string.IsNullOrWhiteSpace(m.MusteriNo)
                          || !string.IsNullOrWhiteSpace(m.MusteriUnvan)
                          || !string.IsNullOrWhiteSpace(m.KutuParti);
            if (hasOpsRef)
            {
                var kutuPanel = new StackPanel();
                void KutuSatir(string ad, string deger)
                {
                    if (string.IsNullOrWhiteSpace(deger)) return;
                    var line = new StackPanel { Orientation = Orientation.Horizontal };
                    line.Children.Add(new TextBlock
                    {
                        Text = ad + ": ", FontWeight = FontWeights.Bold, FontSize = 11,
                        Foreground = Brushes.Black
                    });
                    line.Children.Add(new TextBlock
                    {
                        Text = deger, FontWeight = FontWeights.Bold, FontSize = 11,
                        Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap
                    });
                    kutuPanel.Children.Add(line);
                }
                KutuSatir("İş Emri No", m.IsEmriNo);
                KutuSatir("Sipariş No", m.SiparisNo);
                KutuSatir("Müşteri No", m.MusteriNo);
                KutuSatir("Müşteri Ünvan", m.MusteriUnvan);
                KutuSatir("Parti", m.KutuParti);

                panel.Children.Add(new Border
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(4, 3, 4, 3),
                    Margin = new Thickness(0, 0, 0, 4),
                    Child = kutuPanel
                });
            }

            // A null title falls back to "ETİKET", but an empty string is kept as it is.
            panel.Children.Add(new TextBlock
            {
                Text = m.Baslik ?? "ETİKET",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 4)
            });

            // Özet bilgiler — Grid tabanlı etiket/değer tablosu
            var grid = new Grid();
            // The caption column is a fixed 110 units wide, and the value column takes the rest of
            // the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // satirNo counts only the rows actually added. Skipped fields therefore leave no empty
            // grid rows, and each added pair lands on the next row index.
            int satirNo = 0;

            // Blank or null values add nothing. Otherwise one auto-height row gets the bold
            // caption in column 0 and the wrapping value in column 1, bold only when kalin is set,
            // both in the same point size.
            void bajla(string ad, string deger, bool kalin = false, double punto = 9.5)
            {
                if (string.IsNullOrWhiteSpace(deger)) return;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var etiket = new TextBlock
                {
                    Text = ad + ":",
                    FontWeight = FontWeights.Bold,
                    FontSize = punto,
                    Foreground = Brushes.Black,
                    Margin = new Thickness(0, 1, 0, 1)
                };
                Grid.SetRow(etiket, satirNo); Grid.SetColumn(etiket, 0);

                var degerText = new TextBlock
                {
                    Text = deger,
                    FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = punto,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 1)
                };
                Grid.SetRow(degerText, satirNo); Grid.SetColumn(degerText, 1);

                grid.Children.Add(etiket);
                grid.Children.Add(degerText);
                satirNo++;
            }

            // En anlamlı satırlar daha iri puntoyla
            bajla("Etiket No", m.EtiketNo.HasValue ? m.EtiketNo.Value.ToString() : "Henüz atanamadı", kalin: true, punto: 11.5);
            bajla("Stok Kodu", m.StokKodu, punto: 10.5);
            bajla("Stok Adı", m.StokAdi, punto: 9.5);
            bajla("Parti No", m.PartiNo, punto: 10.5);
            bajla("Miktar", m.MiktarDisplay, kalin: true, punto: 11.5);
            // A zero or negative count passes null, so the row is skipped in the same way as the
            // weights.
            bajla("Sele Sayısı", m.SeleSayisi > 0 ? m.SeleSayisi.ToString() : null, kalin: true, punto: 11.5);
            bajla("Sele/Kasa", Kg(m.SeleAgirlik), punto: 10.5);
            bajla("Transpalet", Kg(m.TranspaletAgirlik), punto: 10.5);
            bajla("Palet", Kg(m.PaletAgirlik), punto: 10.5);
            bajla("Brüt", Kg(m.BrutAgirlik), punto: 10.5);
            bajla("Net", Kg(m.NetAgirlik), kalin: true, punto: 11.5);
            bajla("Depo", m.Depo, punto: 9.5);
            bajla("Bölge", m.Bolge, kalin: true, punto: 10.5);
            bajla("Kalite", m.Kalite, punto: 9.5);
            bajla("Makine", m.Makine, punto: 9.5);
            bajla("Vardiya", m.Vardiya, punto: 9.5);
            bajla("Çeşit", m.Cesit, punto: 9.5);
            bajla("Renk", m.Renk, punto: 9.5);
            bajla("GGN Lot No", m.GgnLotNo, punto: 9.5);
            bajla("Parti", m.Parti, punto: 9.5);
            bajla("Üretici", m.Uretici, kalin: true, punto: 10.5);
            bajla("Müşteri", m.Musteri, kalin: true, punto: 9.5);
            bajla("Lojistik", m.LojistikFirma, punto: 9.5);
            bajla("Plaka", m.Plaka, punto: 9.5);
            bajla("Sezon", m.Sezon, punto: 9.5);
            // The date row shows the time to the minute; a null date omits the row.
            bajla("Tarih", m.Tarih.HasValue ? m.Tarih.Value.ToString("dd.MM.yyyy HH:mm") : null, kalin: true, punto: 10.5);
            bajla("Belge No", m.BelgeNo, punto: 9.5);
            bajla("Açıklama", m.Aciklama, punto: 9.5);

            // The grid is added after all rows are in place. The Etiket No row is always among
            // them, because a missing number is replaced by a not-yet-assigned text rather than
            // null.
            panel.Children.Add(grid);

            // Barkod (Code 39) + QR
            if (m.EtiketNo.HasValue)
            {
                // This branch runs only when a label number exists. The number feeds the Code 39
                // barcode, the 24-point number beneath it, and the QR section.
                panel.Children.Add(new TextBlock
                {
                    Text = "Code39 Barkod:", FontSize = 8, Foreground = Brushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 1)
                });

                // BarkodHelper.Code39 receives the number as text along with the two numeric
                // arguments shown. The element it returns is centered and placed directly under
                // its caption.
                var barkod = BarkodHelper.Code39(m.EtiketNo.Value.ToString(), 44, 1.5);
                barkod.HorizontalAlignment = HorizontalAlignment.Center;
                barkod.Margin = new Thickness(0, 1, 0, 2);
                panel.Children.Add(barkod);

                panel.Children.Add(new TextBlock
                {
                    Text = m.EtiketNo.Value.ToString(),
                    FontSize = 24,
                    FontWeight = FontWeights.Black,
                    Foreground = Brushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 2)
                });

                // The QR image is optional even when a label number exists; a null QrImage leaves
                // only the barcode and number. The image is drawn at a fixed 75 by 75 units and
                // stretched to fill whatever its pixel size. It is passed to
                // QrKodHelper.Keskinlestir before being added.
                if (m.QrImage != null)
                {
                    var qrImg = new Image
                    {
                        Source = m.QrImage,
                        Width = 75,
                        Height = 75,
                        Stretch = System.Windows.Media.Stretch.Fill,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 2, 0, 4)
                    };
                    QrKodHelper.Keskinlestir(qrImg);
                    panel.Children.Add(qrImg);
                }
            }
            else
            {
                // Without a label number, neither the barcode nor the QR is drawn, even if QrImage
                // is set. An italic note takes their place.
                panel.Children.Add(new TextBlock
                {
                    Text = "Kaydedildiğinde barkod ve QR kod oluşturulacak",
                    FontSize = 8.5, FontStyle = FontStyles.Italic, Foreground = Brushes.Black,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 2)
                });
            }

            // Record info is optional and wraps in small centered text below the codes.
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

            // The footer line is always added, as the last child.
            panel.Children.Add(new TextBlock
            {
                Text = "ÖRNEK ŞİRKETİ",
                FontWeight = FontWeights.Bold,
                FontSize = 9,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            });

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// A plain data carrier filled by callers. BuildVisual treats null or blank strings, zero
        /// numbers and empty nullable values as "leave this out". The exceptions are Baslik and
        /// EtiketNo, which have fallbacks.
        /// </summary>
        public class Model
        {
            public string Baslik { get; set; }
            public string IsEmriNo { get; set; }
            public string SiparisNo { get; set; }
            public string MusteriNo { get; set; }
            public string MusteriUnvan { get; set; }
            public string KutuParti { get; set; }
            public long? EtiketNo { get; set; }
            public string StokKodu { get; set; }
            public string StokAdi { get; set; }
            public string PartiNo { get; set; }
            public string MiktarDisplay { get; set; }
            public double SeleAgirlik { get; set; }
            public int SeleSayisi { get; set; }
            public double TranspaletAgirlik { get; set; }
            public double PaletAgirlik { get; set; }
            public double BrutAgirlik { get; set; }
            public double NetAgirlik { get; set; }
            public string Depo { get; set; }
            public string Bolge { get; set; }
            public string Kalite { get; set; }
            public string Makine { get; set; }
            public string Vardiya { get; set; }
            public string Cesit { get; set; }
            public string Renk { get; set; }
            public string GgnLotNo { get; set; }
            public string Parti { get; set; }
            public string Uretici { get; set; }
            public string Musteri { get; set; }
            public string LojistikFirma { get; set; }
            public string Plaka { get; set; }
            public string Sezon { get; set; }
            public System.DateTime? Tarih { get; set; }
            public string BelgeNo { get; set; }
            public string Aciklama { get; set; }
            public string KayitBilgisi { get; set; }
            public ImageSource QrImage { get; set; }
        }
    }
}
