// Stand-in for DevExpress.Xpf.Grid.TableView (the DevExpress WPF grid's table view). Only what
// IXVONOR.WPF's views use: the top row, a column chooser window and export of the visible columns,
// rows and totals to Excel (MiniExcel) and PDF (iTextSharp).
using System;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using MiniExcelLibs;

namespace DevExpress.Xpf.Grid
{
    public class TableView : System.Windows.DependencyObject
    {
        internal GridControl Grid;

        private System.Windows.Controls.ScrollViewer Kaydirici
            => Grid?.Tablo.Template?.FindName("DG_ScrollViewer", Grid.Tablo) as System.Windows.Controls.ScrollViewer;

        /// <summary>En üstte görünen satırın sırası (DataGrid satır satır kaydırır).</summary>
        public int TopRowIndex
        {
            // DevExpress's TopRowIndex is the index of the top visible row, but this stub reads
            // and sets the grid ScrollViewer's vertical offset, which is a row index only while
            // the DataGrid scrolls by item.
            get => (int)(Kaydirici?.VerticalOffset ?? 0);
            set => Kaydirici?.ScrollToVerticalOffset(value);
        }

        /// <summary>Kolonları işaretle göster/gizle penceresi.</summary>
        public void ShowColumnChooser()
        {
            var liste = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
            foreach (var kolon in Grid.Columns.Where(k => k.ShowInColumnChooser))
            {
                var kutu = new System.Windows.Controls.CheckBox { Content = kolon.Header, IsChecked = kolon.Visible };
                kutu.Click += (s, e) => kolon.Visible = kutu.IsChecked == true;
                liste.Children.Add(kutu);
            }
            new System.Windows.Window
            {
                Title = "Kolonlar",
                Width = 260,
                Height = 420,
                Owner = System.Windows.Window.GetWindow(Grid),
                Content = new System.Windows.Controls.ScrollViewer { Content = liste }
            }.Show();
        }

        public void ExportToXlsx(string path)
        {
            var kolonlar = Grid.GorunurKolonlar();
            var satirlar = Grid.Satirlar
                .Select(s => kolonlar.ToDictionary(k => Baslik(k), k => GridControl.AlanDegeri(s, k.FieldName)))
                .ToList();
            if (Grid.TotalSummary.Count > 0)
                satirlar.Add(kolonlar.ToDictionary(k => Baslik(k), k => (object)Toplam(k)));
            MiniExcel.SaveAs(path, satirlar, printHeader: true, overwriteFile: true);
        }

        public void ExportToPdf(string path)
        {
            var kolonlar = Grid.GorunurKolonlar();
            using (var fs = new FileStream(path, FileMode.Create))
            {
                var doc = new Document(PageSize.A4.Rotate(), 15f, 15f, 20f, 20f);
                PdfWriter.GetInstance(doc, fs);
                doc.Open();
                // Türkçe harfler için Windows'un Arial'ı gömülür.
                var bf = BaseFont.CreateFont(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
                    BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                var baslikF = new Font(bf, 8.5f, Font.BOLD);
                var icerikF = new Font(bf, 8, Font.NORMAL);

                var tablo = new PdfPTable(Math.Max(1, kolonlar.Count)) { WidthPercentage = 100, HeaderRows = 1 };
                foreach (var k in kolonlar)
                    tablo.AddCell(new PdfPCell(new Phrase(Baslik(k), baslikF)) { BackgroundColor = new BaseColor(230, 235, 245), Padding = 4 });
                foreach (var satir in Grid.Satirlar)
                    foreach (var k in kolonlar)
                        tablo.AddCell(new PdfPCell(new Phrase(k.HucreMetni(satir), icerikF)) { Padding = 3 });
                if (Grid.TotalSummary.Count > 0)
                    foreach (var k in kolonlar)
                        tablo.AddCell(new PdfPCell(new Phrase(Toplam(k), baslikF)) { Padding = 3 });
                doc.Add(tablo);
                doc.Close();
            }
        }

        private static string Baslik(GridColumn kolon) => Convert.ToString(kolon.Header ?? kolon.FieldName);

        // Kolonun alt toplamları (birden çoksa yan yana).
        private string Toplam(GridColumn kolon)
            => string.Join("  ", Grid.TotalSummary.Where(t => t.FieldName == kolon.FieldName).Select(Grid.ToplamMetni));
    }
}
