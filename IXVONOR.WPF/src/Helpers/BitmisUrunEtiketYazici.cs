/*
 * Builds and prints a 90 x 170 mm finished-product package label. Yazdir turns a
 * BitmisUrunEtiketModel into a WPF visual through BuildVisual and passes it to the shared label
 * print helper. BuildVisual stacks these parts in order: a title, a caption/value grid that leaves
 * out blank values, an optional operator line, a barcode with the label number under it, a QR code
 * of the same number, and an optional small trace line. It then lays out the card itself, so the
 * card can be printed without ever being shown on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// BITMIS_URUN paket etiketi — 90x170 mm.
    /// </summary>
    public class BitmisUrunEtiketModel
    {
        /// <summary>
        /// String fields print only when non-blank, because the local Add in BuildVisual skips null
        /// or whitespace values.
        /// </summary>
        public string BelgeNo { get; set; }
        public long EtiketNo { get; set; }
        /// <summary>
        /// A null value hides the 'Bağlı Etiket' row, because null?.ToString() yields null and Add
        /// skips it.
        /// </summary>
        public long? BagliEtiketNo { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        /// <summary>
        /// Net, tare and gross weights always print, even at zero, as two-decimal values with '
        /// kg'. For example, 0 gives '0.00 kg'. Separators follow the current culture.
        /// </summary>
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        /// <summary>
        /// The 'Sele Sayısı' row prints only when this is above zero, so zero and negative values
        /// hide it.
        /// </summary>
        public int SeleSayisi { get; set; }
        public string Parti { get; set; }
        public string Bolge { get; set; }
        public string Kalite { get; set; }
        public string Cesit { get; set; }
        public string Uretici { get; set; }
        public string Depo { get; set; }
        public string Sezon { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public System.DateTime Tarih { get; set; }
        public string Aciklama { get; set; }
        public string KullaniciAdi { get; set; }
        public string KayitBilgisi { get; set; }    // sistemsel iz (alt)
        /// <summary>
        /// A blank or whitespace title falls back to the same default text when the label is built.
        /// </summary>
        public string Baslik { get; set; } = "BİTMİŞ ÜRÜN";
    }

    public static class BitmisUrunEtiketYazici
    {
        /// <summary>
        /// Returns false for a null model without building anything. Otherwise it returns the
        /// result of the shared print helper, with a job name that carries the label number.
        /// </summary>
        public static bool Yazdir(BitmisUrunEtiketModel m)
        {
            if (m == null) return false;
            return EtiketYaziciOrtak.Yazdir(BuildVisual(m), $"Bitmiş Ürün Etiket {m.EtiketNo}");
        }

        /// <summary>
        /// Converts millimetres to WPF device-independent units at 96 per inch (25.4 mm). For
        /// example, Mm(90) = 90 * 96 / 25.4 ≈ 340.2.
        /// </summary>
        private static double Mm(double mm) => mm * 96.0 / 25.4;

        /// <summary>
        /// Returns the Border card at a fixed 90 x 170 mm. Its height does not grow with the
        /// content, so all rows and wrapped text must fit within 170 mm less 4 mm padding on each
        /// side.
        /// </summary>
        public static Visual BuildVisual(BitmisUrunEtiketModel m)
        {
            // 90 x 170 mm
            var kart = new Border
            {
                Width = Mm(90),
                Height = Mm(170),
                Padding = new Thickness(Mm(4)),
                Background = Brushes.White,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1.5)
            };

            var panel = new StackPanel { Margin = new Thickness(2) };

            // Üst başlık — siyah yazı, koyu zemin yok
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(m.Baslik) ? "BİTMİŞ ÜRÜN" : m.Baslik,
                FontWeight = FontWeights.Bold,
                FontSize = 18,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Bilgi tablosu (label-value grid)
            var grid = new Grid();
            // The caption column is fixed at 100 units, about 26.5 mm. The value column takes the
            // rest of the width, and its text wraps.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int row = 0;
            // Adds one auto-height row for each non-blank value. row counts only the rows actually
            // added, so skipped values leave no gaps. The caption gets a colon and is always bold;
            // bold applies only to the value, while fs sizes both texts.
            void Add(string cap, string val, bool bold = false, double fs = 12)
            {
                if (string.IsNullOrWhiteSpace(val)) return;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lb = new TextBlock { Text = cap + ":", FontWeight = FontWeights.Bold, FontSize = fs, Foreground = Brushes.Black, Margin = new Thickness(0, .5, 0, .5) };
                Grid.SetRow(lb, row); Grid.SetColumn(lb, 0);
                grid.Children.Add(lb);
                var vb = new TextBlock { Text = val, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = fs, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, .5, 0, .5) };
                Grid.SetRow(vb, row); Grid.SetColumn(vb, 1);
                grid.Children.Add(vb);
                row++;
            }
            // Boş metin içeren satırlar yazdırılmaz.
            Add("Etiket No", m.EtiketNo.ToString(), true, 13.5);
            Add("Bağlı Etiket", m.BagliEtiketNo?.ToString());
            Add("Belge No", m.BelgeNo, true);
            Add("Stok Kodu", m.StokKodu, true);
            Add("Stok Adı", m.StokAdi, true);
            // N0 rounds to a whole number with group separators, so a quantity of 12.6 prints as
            // 13.
            Add("Miktar", $"{m.Miktar:N0}", true, 13.5);
            Add("Net Ağırlık", $"{m.NetAgirlik:N2} kg");
            Add("Dara", $"{m.Dara:N2} kg");
            if (m.SeleSayisi > 0) Add("Sele Sayısı", m.SeleSayisi.ToString());
            Add("Brüt Ağırlık", $"{m.BrutAgirlik:N2} kg");
            Add("Parti", m.Parti, true);
            Add("Bölge", m.Bolge, true);
            Add("Kalite", m.Kalite);
            Add("Çeşit", m.Cesit);
            Add("Üretici", m.Uretici, true);
            Add("Depo", m.Depo);
            Add("Sezon", m.Sezon);
            Add("Müşteri Kodu", m.MusteriKodu, true);
            Add("Müşteri", m.MusteriUnvan);
            // Tarih always prints, because a DateTime is never blank; a default value prints as
            // 01.01.0001 00:00.
            Add("Tarih", m.Tarih.ToString("dd.MM.yyyy HH:mm"), true);
            Add("Açıklama", m.Aciklama);
            panel.Children.Add(grid);

            // Barkod + QR — etiket no'dan
            string kod = m.EtiketNo.ToString();

            // İşlemi yapan (siyah, kalın)
            if (!string.IsNullOrWhiteSpace(m.KullaniciAdi))
            {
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

            // Barkod: etiket numarasına göre üretilir.
            var barkod = Helpers.BarkodHelper.Code39(kod, Mm(15), 1.7);
            // BarkodHelper.Code39 builds the barcode from the label number, with Mm(15) and 1.7 as
            // its size arguments. The margin is set afterwards to space the barcode from the text
            // above it.
            barkod.Margin = new Thickness(0, 10, 0, 1);
            panel.Children.Add(barkod);
            panel.Children.Add(new TextBlock
            {
                Text = kod,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 4)
            });

            // QR: etiket numarası
            var qr = QrKodHelper.Gorsel(kod, Mm(30));
            // The QR helper may return null. In that case the label prints without a QR code and
            // nothing else changes.
            if (qr != null)
            {
                qr.Margin = new Thickness(0, 2, 0, 0);
                panel.Children.Add(qr);
            }

            // Sistemsel iz — en alt, küçük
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

            kart.Child = panel;
            // A visual built in code and never placed in a window gets no layout pass, so Measure,
            // Arrange and UpdateLayout run here at the card's own size. Without them, the card
            // would print with zero size or with unpositioned children.
            kart.Measure(new Size(kart.Width, kart.Height));
            kart.Arrange(new Rect(new Size(kart.Width, kart.Height)));
            kart.UpdateLayout();
            return kart;
        }
    }
}
