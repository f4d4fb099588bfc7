/*
 * Builds a fixed-size label for a return document. It is a 90 mm wide bordered stack: title,
 * caption/value grid, item table, totals, user, Code39 barcode, caption, QR and optional record
 * text. Height grows with row count. The visual is laid out before it is returned, so it can be
 * rendered off-screen. Yazdir rejects models without rows and passes the visual to
 * EtiketYaziciOrtak.Yazdir.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>İade belgesi etiketindeki bir stok satırı.</summary>
    public class IadeBelgeSatir
    {
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string Parti { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        /// <summary>
        /// Printed with two decimals in the "Net kg" column and summed into the total.
        /// </summary>
        public double NetAgirlik { get; set; }
    }

    public class IadeBelgeEtiketModel
    {
        public string BelgeNo { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string Depo { get; set; }
        public DateTime Tarih { get; set; }
        public string KullaniciAdi { get; set; }
        /// <summary>Etiketin en altına küçük yazıyla basılan kayıt bilgisi.</summary>
        public string KayitBilgisi { get; set; }
        /// <summary>
        /// The computed totals and count below treat a null list as empty, giving 0.
        /// </summary>
        public List<IadeBelgeSatir> Satirlar { get; set; } = new List<IadeBelgeSatir>();
        public int SatirSayisi { get { return Satirlar?.Count ?? 0; } }
        public double ToplamMiktar { get { return Satirlar?.Sum(s => s.Miktar) ?? 0; } }
        public double ToplamNet { get { return Satirlar?.Sum(s => s.NetAgirlik) ?? 0; } }

        /// <summary>Etiket başlığı; boşsa "İADE GİRİŞİ" basılır.</summary>
        public string Baslik { get; set; } = "İADE GİRİŞİ";
    }

    public static class IadeBelgeEtiketYazici
    {
        public static bool Yazdir(IadeBelgeEtiketModel m)
        {
            // A label without item rows is never built or printed.
            if (m == null || m.Satirlar == null || m.Satirlar.Count == 0) return false;
            return EtiketYaziciOrtak.Yazdir(BuildVisual(m), "İade Belge Etiketi " + m.BelgeNo);
        }

        private static double Mm(double mm) { return mm * 96.0 / 25.4; }

        public static System.Windows.Media.Visual BuildVisual(IadeBelgeEtiketModel m)
        {
            // The four star columns split the width 2.4 : 1.2 : 0.9 : 0.9, so the stock column
            // takes about 44 percent. Header rows use bold 10.5 text, item rows normal 10.
            Grid TabloSatir(string s1, string s2, string s3, string s4, bool baslik)
            {
                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.4, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
                FontWeight fw = baslik ? FontWeights.Bold : FontWeights.Normal;
                double fs = baslik ? 10.5 : 10;
                // This function captures g, fw and fs, so each cell lands in the grid being built
                // and takes its font style.
                void Hucre(string t, int col, TextAlignment ta = TextAlignment.Left)
                {
                    TextBlock tb = new TextBlock
                    {
                        Text = t ?? string.Empty, FontWeight = fw, FontSize = fs,
                        Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap,
                        TextAlignment = ta, Margin = new Thickness(1, 1, 1, 1)
                    };
                    Grid.SetColumn(tb, col); g.Children.Add(tb);
                }
                Hucre(s1, 0); Hucre(s2, 1); Hucre(s3, 2, TextAlignment.Right); Hucre(s4, 3, TextAlignment.Right);
                return g;
            }

            // Height in millimetres: a fixed 70 plus 6.5 per row plus 42. Three rows give 131.5
            // mm, and one row gives 118.5 mm, which is raised to the 120 mm minimum.
            double h = 70 + m.SatirSayisi * 6.5 + 42;
            if (!string.IsNullOrWhiteSpace(m.KayitBilgisi)) h += 5;
            if (h < 120) h = 120;
            // Width and Height are in DIPs, so 90 mm becomes about 340.2 DIP; the printer helper
            // reads this explicit size.
            Border r = new Border
            {
                Width = Mm(90), Height = Mm(h), Padding = new Thickness(Mm(4)),
                Background = Brushes.White, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1.5)
            };
            StackPanel sp = new StackPanel { Margin = new Thickness(2) };
            sp.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(m.Baslik) ? "İADE GİRİŞİ" : m.Baslik,
                FontWeight = FontWeights.Bold, FontSize = 18, Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
            });
            Grid ust = new Grid();
            // Fixed caption column in DIPs; values take the remaining width and wrap.
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int urow = 0;
            void Bilgi(string cap, string val, bool bold = false)
            {
                // An empty value adds no row, and urow only advances for rows that were added, so
                // row indices stay contiguous.
                if (string.IsNullOrWhiteSpace(val)) return;
                ust.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock a = new TextBlock
                {
                    Text = cap + ":", FontWeight = FontWeights.Bold, FontSize = 11.5,
                    Foreground = Brushes.Black, Margin = new Thickness(0, 0.5, 0, 0.5)
                };
                Grid.SetRow(a, urow); Grid.SetColumn(a, 0); ust.Children.Add(a);
                TextBlock b = new TextBlock
                {
                    Text = val, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = 11.5,
                    Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0.5, 0, 0.5)
                };
                Grid.SetRow(b, urow); Grid.SetColumn(b, 1); ust.Children.Add(b);
                urow++;
            }
            Bilgi("Müşteri Kodu", m.MusteriKodu, true);
            Bilgi("Müşteri", m.MusteriUnvan);
            Bilgi("Belge No", m.BelgeNo, true);
            Bilgi("Depo", m.Depo);
            // Tarih is a value type, so this row is always present.
            Bilgi("Tarih", m.Tarih.ToString("dd.MM.yyyy HH:mm"));
            sp.Children.Add(ust);
            sp.Children.Add(new Border { Height = 1.2, Background = Brushes.Black, Margin = new Thickness(0, 5, 0, 3) });
            sp.Children.Add(TabloSatir("Stok", "Parti", "Miktar", "Net kg", true));
            sp.Children.Add(new Border { Height = 0.7, Background = Brushes.Gray, Margin = new Thickness(0, 1, 0, 1) });
            int sayi = 0;
            foreach (IadeBelgeSatir s in m.Satirlar)
            {
                sayi++;
                // Rows are numbered from 1, and the stock name goes on a second, indented line
                // inside the same cell.
                string stokTxt = $"{sayi}. {s.StokKodu}" + (string.IsNullOrWhiteSpace(s.StokAdi) ? "" : "\n   " + s.StokAdi);
                sp.Children.Add(TabloSatir(stokTxt, s.Parti, $"{s.Miktar:N2} {s.Birim}", $"{s.NetAgirlik:N2}", false));
            }
            sp.Children.Add(new Border { Height = 1.2, Background = Brushes.Black, Margin = new Thickness(0, 3, 0, 3) });
            Grid toplam = new Grid();
            toplam.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toplam.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock tSatir = new TextBlock
            {
                Text = $"Satır: {m.SatirSayisi}",
                FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Brushes.Black
            };
            Grid.SetColumn(tSatir, 0); toplam.Children.Add(tSatir);
            TextBlock tNet = new TextBlock
            {
                Text = $"Toplam Net: {m.ToplamNet:N2} kg",
                FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(tNet, 1); toplam.Children.Add(tNet);
            sp.Children.Add(toplam);
            if (!string.IsNullOrWhiteSpace(m.KullaniciAdi))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = "İşlemi Yapan: " + m.KullaniciAdi, FontSize = 10.5, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            // The fallback keeps the barcode and QR from being built from an empty string.
            string kod = string.IsNullOrWhiteSpace(m.BelgeNo) ? "IADE" : m.BelgeNo;
            FrameworkElement bar = BarkodHelper.Code39(kod, Mm(13), 1.5);
            bar.Margin = new Thickness(0, 8, 0, 1);
            sp.Children.Add(bar);
            sp.Children.Add(new TextBlock
            {
                Text = kod, FontSize = 13, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 3)
            });
            Image qr = QrKodHelper.Gorsel(kod, Mm(26));
            // When the QR helper returns null, the label is printed without a QR image.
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
            r.Child = sp;
            // Layout runs at the fixed size, so the element can be rendered without being placed
            // in a window.
            r.Measure(new Size(r.Width, r.Height));
            r.Arrange(new Rect(new Size(r.Width, r.Height)));
            r.UpdateLayout();
            return r;
        }
    }
}
