/*
 * Builds a loading form from one LoadingFormData instance in three outputs that share the same
 * layout: a landscape A4 FlowDocument for on-screen preview and WPF printing, a PDF written with
 * iTextSharp, and an xlsx file written with MiniExcel. Callers fill LoadingFormData and its
 * Satirlar list, then pass it to BuildFlowDocument, PdfKaydet or one of the dialog methods. Totals
 * come from the computed ToplamNet and ToplamPalet properties rather than stored fields. The
 * shared _basliklar array fixes the product table's column count and order in the FlowDocument and
 * the PDF, and the Excel export repeats those titles as dictionary keys.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Win32;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Paragraph = System.Windows.Documents.Paragraph;
using Section = System.Windows.Documents.Section;
using Table = System.Windows.Documents.Table;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Loading Form veri modeli.
    /// </summary>
    public class LoadingFormData
    {
        /// <summary>
        /// Preset so that a sender line is printed even when the caller never sets this property.
        /// </summary>
        public string GonderenFirma { get; set; } = "FENLETEC FRUIT GIDA A.Ş";
        public string LojistikFirma { get; set; }
        public string Plaka { get; set; }
        public string SoforAdSoyad { get; set; }
        public string SoforTc { get; set; }
        public string IsEmriNolar { get; set; }
        public string SiparisNolar { get; set; }
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string MusteriAdres { get; set; }
        public string MusteriIl { get; set; }
        public string MusteriIlce { get; set; }
        /// <summary>
        /// Set once at construction; it appears as the printed date and in the default file names
        /// of both save dialogs.
        /// </summary>
        public DateTime Tarih { get; set; } = DateTime.Now;
        public List<LoadingFormRow> Satirlar { get; set; } = new List<LoadingFormRow>();

        /// <summary>Toplam net ağırlık (kg)</summary>
        public double ToplamNet => Satirlar.Sum(s => s.NetAgirlik);
        /// <summary>
        /// Counts rows, so each LoadingFormRow stands for one pallet; an empty list gives 0 pallets
        /// and, through Sum, 0 kg.
        /// </summary>
        public int ToplamPalet => Satirlar.Count;

        /// <summary>Belgenin en altında gösterilen kayıt bilgisi (isteğe bağlı)</summary>
        public string KayitBilgisi { get; set; }
    }

    /// <summary>
    /// One product line of the form; its eight properties map in order to the eight _basliklar
    /// columns.
    /// </summary>
    public class LoadingFormRow
    {
        public string AdresKodu { get; set; }
        /// <summary>
        /// Printed with the default ToString, so the label number shows without thousands
        /// separators.
        /// </summary>
        public long EtiketNo { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string Bolge { get; set; }
        public string Parti { get; set; }
        public string GgnLot { get; set; }
        /// <summary>
        /// Summed into ToplamNet and printed with N2, that is, two decimals in the current
        /// culture's number format.
        /// </summary>
        public double NetAgirlik { get; set; }
    }

    /// <summary>
    /// Loading Form belgesini üretir: WPF önizleme/yazdırma için FlowDocument,
    /// PDF (iTextSharp) ve Excel (MiniExcel) dışa aktarımı.
    /// </summary>
    public static class LoadingFormBelge
    {
        /// <summary>A4 yatay sayfa boyutu (WPF cihazdan bağımsız birim, 96/inç)</summary>
        public const double A4YatayGenislik = 1122.5;
        /// <summary>
        /// Both constants are A4 in landscape at 96 units per inch: 297 mm / 25.4 × 96 ≈ 1122.5
        /// wide and 210 mm ≈ 793.7 high.
        /// </summary>
        public const double A4YatayYukseklik = 793.7;

        #region FlowDocument (önizleme + WPF yazdırma)
        /// <summary>
        /// Stacks the blocks from top to bottom: title, sender, two-column info table, product
        /// table with a totals row, signature line and, when present, the record note. Each call
        /// builds and returns a new document.
        /// </summary>
        public static FlowDocument BuildFlowDocument(LoadingFormData d)
        {
            // Setting ColumnWidth to infinity keeps a single column; otherwise FlowDocument would
            // split the wide page into several columns. The 36-unit padding leaves 1122.5 − 72 =
            // 1050.5 units for content.
            var doc = new FlowDocument
            {
                PageWidth = A4YatayGenislik,
                PageHeight = A4YatayYukseklik,
                PagePadding = new Thickness(36),
                ColumnWidth = double.PositiveInfinity, // tek sütun
                Background = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11
            };

            // 1) Başlık
            doc.Blocks.Add(new Paragraph(new Run("LOADING FORM"))
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            });
            doc.Blocks.Add(new Paragraph(new Run("Sender: " + d.GonderenFirma))
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // 2) Nakliye + müşteri bilgileri (2 sütun yan yana)
            var infoTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 10) };
            // Two equal star columns split the content width in half, with transport details on
            // the left and customer details on the right.
            infoTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            infoTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            var infoGroup = new TableRowGroup();
            infoGroup.Rows.Add(InfoRow(new[] {
                ("Logistics Company:", d.LojistikFirma),
                ("Plate:", d.Plaka),
                ("Driver:", d.SoforAdSoyad),
                ("ID No:", d.SoforTc)
            }, new[] {
                ("Customer:", d.MusteriUnvan),
                ("Address:", d.MusteriAdres),
                ("City / District:", $"{d.MusteriIl} / {d.MusteriIlce}"),
                ("Date:", d.Tarih.ToString("dd.MM.yyyy HH:mm"))
            }));
            // A second row holds the order references and the totals, so they line up across both
            // halves beneath the first four pairs.
            infoGroup.Rows.Add(InfoRow(new[] {
                ("Work Order No:", d.IsEmriNolar),
                ("Order No:", d.SiparisNolar)
            }, new[] {
                ("Total Pallets:", d.ToplamPalet.ToString()),
                ("Total Net:", $"{d.ToplamNet:N2} kg")
            }));
            infoTable.RowGroups.Add(infoGroup);
            doc.Blocks.Add(infoTable);

            // 3) Ürün tablosu
            var urunTable = new Table
            {
                CellSpacing = 0,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.5)
            };
            // Sütun genişlikleri: Address, Label No, Stock Code, Stock Name(geniş), Region, Batch, GGN Lot, Net
            double[] genislikler = { 70, 100, 110, 280, 95, 95, 140, 90 };
            // The loop runs to _basliklar.Length and indexes genislikler, so both arrays must keep
            // eight entries. The fixed widths add up to 980 units, which fits inside the
            // 1050.5-unit content width.
            for (int i = 0; i < _basliklar.Length; i++)
                urunTable.Columns.Add(new TableColumn { Width = new GridLength(genislikler[i]) });

            var header = new TableRowGroup();
            // The header row gets its own row group and a light blue background that matches the
            // PDF header color.
            var baslikSatir = new TableRow { Background = new SolidColorBrush(Color.FromRgb(229, 235, 245)) };
            foreach (var b in _basliklar) baslikSatir.Cells.Add(HucreBaslik(b));
            header.Rows.Add(baslikSatir);
            urunTable.RowGroups.Add(header);

            var body = new TableRowGroup();
            // Each row's cells are added in _basliklar order. Address code and stock code are
            // bold, text columns are left-aligned and the weight is right-aligned.
            foreach (var r in d.Satirlar)
            {
                var satir = new TableRow();
                satir.Cells.Add(Hucre(r.AdresKodu, TextAlignment.Center, true));
                satir.Cells.Add(Hucre(r.EtiketNo.ToString(), TextAlignment.Center));
                satir.Cells.Add(Hucre(r.StokKodu, TextAlignment.Left, true));
                satir.Cells.Add(Hucre(r.StokAdi, TextAlignment.Left));
                satir.Cells.Add(Hucre(r.Bolge, TextAlignment.Center));
                satir.Cells.Add(Hucre(r.Parti, TextAlignment.Center));
                satir.Cells.Add(Hucre(r.GgnLot, TextAlignment.Center));
                satir.Cells.Add(Hucre(r.NetAgirlik.ToString("N2"), TextAlignment.Right));
                body.Rows.Add(satir);
            }
            // Toplam satırı
            var toplamSatirDoc = new TableRow { Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)) };
            // The label cell spans 7 columns and the sum cell takes the eighth, so the totals row
            // fills exactly eight columns. For example, rows of 480.5 and 500 kg give "TOTAL — 2
            // pallets" and 980.50, with separators following the current culture.
            toplamSatirDoc.Cells.Add(Hucre($"TOTAL — {d.ToplamPalet} pallets", TextAlignment.Left, true, 7));
            toplamSatirDoc.Cells.Add(Hucre($"{d.ToplamNet:N2}", TextAlignment.Right, true));
            body.Rows.Add(toplamSatirDoc);
            urunTable.RowGroups.Add(body);
            doc.Blocks.Add(urunTable);

            // 4) İmza alanları
            doc.Blocks.Add(new Paragraph(new Run("Prepared by: ______________________      Driver Signature: ______________________"))
            {
                FontSize = 11,
                Margin = new Thickness(0, 18, 0, 0)
            });

            // 5) Kayıt bilgisi (en altta küçük)
            if (!string.IsNullOrWhiteSpace(d.KayitBilgisi))
            {
                // Added only when KayitBilgisi has non-whitespace text, so a missing note leaves
                // no empty paragraph at the bottom.
                doc.Blocks.Add(new Paragraph(new Run(d.KayitBilgisi))
                {
                    FontSize = 8,
                    Foreground = Brushes.DimGray,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 0)
                });
            }

            return doc;
        }

        /// <summary>
        /// Builds one info table row whose left and right cells each hold a stacked label/value
        /// block from InfoBlok.
        /// </summary>
        private static TableRow InfoRow((string, string)[] sol, (string, string)[] sag)
        {
            return new TableRow
            {
                Cells = {
                    new TableCell(InfoBlok(sol)) { Padding = new Thickness(2) },
                    new TableCell(InfoBlok(sag)) { Padding = new Thickness(2) }
                }
            };
        }

        /// <summary>
        /// Each pair becomes its own paragraph with a bold label and a plain value. A null value
        /// prints as an empty string, so the label still shows.
        /// </summary>
        private static Section InfoBlok((string etiket, string deger)[] satirlar)
        {
            var s = new Section();
            foreach (var (etiket, deger) in satirlar)
            {
                var p = new Paragraph { Margin = new Thickness(0, 1, 0, 1), FontSize = 11 };
                p.Inlines.Add(new Run(etiket + " ") { FontWeight = FontWeights.Bold });
                p.Inlines.Add(new Run(deger ?? ""));
                s.Blocks.Add(p);
            }
            return s;
        }

        /// <summary>
        /// Header cells use a gray border and centered bold text that is slightly larger than body
        /// cells (10.5 against 10).
        /// </summary>
        private static TableCell HucreBaslik(string metin)
        {
            return new TableCell(new Paragraph(new Run(metin) { FontWeight = FontWeights.Bold, FontSize = 10.5 }))
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 3, 4, 3),
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>
        /// span maps to ColumnSpan; the totals row passes 7 to merge the first seven columns. Null
        /// text is printed as an empty Run.
        /// </summary>
        private static TableCell Hucre(string metin, TextAlignment hiza, bool bold = false, int span = 1)
        {
            var run = new Run(metin ?? "");
            if (bold) run.FontWeight = FontWeights.Bold;
            return new TableCell(new Paragraph(run) { FontSize = 10 })
            {
                BorderBrush = Brushes.Gainsboro,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 2, 4, 2),
                TextAlignment = hiza,
                ColumnSpan = span
            };
        }
        #endregion

        #region PDF export (iTextSharp ile A4 yatay)
        /// <summary>Kaydeder ve kaydedilen yolu döndürür (iptalde null).</summary>
        public static string PdfDialogKaydet(LoadingFormData d)
        {
            // The suggested file name is built from Tarih in yyyyMMdd_HHmmss format.
            var sfd = new SaveFileDialog
            {
                Filter = "PDF Dosyası (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = $"LoadingForm_{d.Tarih:yyyyMMdd_HHmmss}.pdf"
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both a cancel and
            // a null result as no save. In that case the method returns null without writing
            // anything.
            if (sfd.ShowDialog() != true) return null;
            PdfKaydet(d, sfd.FileName);
            return sfd.FileName;
        }

        public static void PdfKaydet(LoadingFormData d, string yol)
        {
            // FileMode.Create overwrites any existing file at the path.
            using (var fs = new FileStream(yol, FileMode.Create))
            {
                // Rotating PageSize.A4 gives a landscape page to match the FlowDocument; the
                // margins are 24 points on every side.
                var document = new iTextSharp.text.Document(PageSize.A4.Rotate(), 24f, 24f, 24f, 24f);
                PdfWriter.GetInstance(document, fs);
                document.Open();

                // Arial (Windows Fonts klasöründen)
                var arialPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
                // IDENTITY_H with embedding enabled lets Unicode text such as Turkish characters
                // render with the embedded Arial glyphs. This depends on arial.ttf being present
                // in the Windows Fonts folder.
                var bf = BaseFont.CreateFont(arialPath, BaseFont.IDENTITY_H, true);
                var baslikF = new iTextSharp.text.Font(bf, 18, iTextSharp.text.Font.BOLD);
                var altBaslikF = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD);
                var normalF = new iTextSharp.text.Font(bf, 9.5f, iTextSharp.text.Font.BOLD);
                var regularF = new iTextSharp.text.Font(bf, 9.5f, iTextSharp.text.Font.NORMAL);
                var tabloBaslikF = new iTextSharp.text.Font(bf, 9, iTextSharp.text.Font.BOLD);
                var tabloIcerikF = new iTextSharp.text.Font(bf, 8.5f, iTextSharp.text.Font.NORMAL);

                document.Add(new iTextSharp.text.Paragraph("LOADING FORM", baslikF) { Alignment = Element.ALIGN_CENTER });
                document.Add(new iTextSharp.text.Paragraph("Sender: " + d.GonderenFirma, altBaslikF) { Alignment = Element.ALIGN_CENTER, SpacingAfter = 8 });

                // The FlowDocument splits the info into two rows, but the PDF puts all six left
                // pairs in one cell and all six right pairs in the other.
                var infoTable = new PdfPTable(2) { WidthPercentage = 100, SpacingAfter = 8 };
                infoTable.AddCell(InfoCell(new[] {
                    ("Logistics Company:", d.LojistikFirma),
                    ("Plate:", d.Plaka),
                    ("Driver:", d.SoforAdSoyad),
                    ("ID No:", d.SoforTc),
                    ("Work Order No:", d.IsEmriNolar),
                    ("Order No:", d.SiparisNolar)
                }, normalF, regularF));
                infoTable.AddCell(InfoCell(new[] {
                    ("Customer:", d.MusteriUnvan),
                    ("Address:", d.MusteriAdres),
                    ("City / District:", $"{d.MusteriIl} / {d.MusteriIlce}"),
                    ("Date:", d.Tarih.ToString("dd.MM.yyyy HH:mm")),
                    ("Total Pallets:", d.ToplamPalet.ToString()),
                    ("Total Net:", $"{d.ToplamNet:N2} kg")
                }, normalF, regularF));
                document.Add(infoTable);

                // HeaderRows = 1 makes iTextSharp repeat the header row at the top of each page
                // when the product table breaks across pages.
                var urunTable = new PdfPTable(_basliklar.Length) { WidthPercentage = 100, HeaderRows = 1 };
                // The relative widths total 100, so each value is in effect a percentage of the
                // full page width. The array must have as many entries as _basliklar.
                urunTable.SetWidths(new float[] { 8f, 11f, 11f, 26f, 9f, 12f, 12f, 11f });
                foreach (var b in _basliklar)
                    urunTable.AddCell(new PdfPCell(new iTextSharp.text.Phrase(b, tabloBaslikF))
                    {
                        BackgroundColor = new BaseColor(229, 235, 245),
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        Padding = 4
                    });

                // PdfHucre appends cells from left to right, and PdfPTable starts a new row after
                // every eight. Each product must therefore add exactly eight cells in column
                // order.
                foreach (var r in d.Satirlar)
                {
                    PdfHucre(urunTable, r.AdresKodu, tabloIcerikF, Element.ALIGN_CENTER);
                    PdfHucre(urunTable, r.EtiketNo.ToString(), tabloIcerikF, Element.ALIGN_CENTER);
                    PdfHucre(urunTable, r.StokKodu, tabloIcerikF, Element.ALIGN_LEFT);
                    PdfHucre(urunTable, r.StokAdi, tabloIcerikF, Element.ALIGN_LEFT);
                    PdfHucre(urunTable, r.Bolge, tabloIcerikF, Element.ALIGN_CENTER);
                    PdfHucre(urunTable, r.Parti, tabloIcerikF, Element.ALIGN_CENTER);
                    PdfHucre(urunTable, r.GgnLot, tabloIcerikF, Element.ALIGN_CENTER);
                    PdfHucre(urunTable, r.NetAgirlik.ToString("N2"), tabloIcerikF, Element.ALIGN_RIGHT);
                }
                // Colspan 7 plus the single sum cell completes the last row. The totals use the
                // bold header font and the same light gray fill as the FlowDocument.
                urunTable.AddCell(new PdfPCell(new iTextSharp.text.Phrase($"TOTAL — {d.ToplamPalet} pallets", tabloBaslikF))
                {
                    Colspan = 7,
                    HorizontalAlignment = Element.ALIGN_LEFT,
                    Padding = 4,
                    BackgroundColor = new BaseColor(241, 245, 249)
                });
                urunTable.AddCell(new PdfPCell(new iTextSharp.text.Phrase(d.ToplamNet.ToString("N2"), tabloBaslikF))
                {
                    HorizontalAlignment = Element.ALIGN_RIGHT,
                    Padding = 4,
                    BackgroundColor = new BaseColor(241, 245, 249)
                });
                document.Add(urunTable);

                document.Add(new iTextSharp.text.Paragraph("Prepared by: ______________________      Driver Signature: ______________________", regularF) { SpacingBefore = 18 });

                // Kayıt bilgisi (en altta küçük gri)
                if (!string.IsNullOrWhiteSpace(d.KayitBilgisi))
                {
                    // The note font is created only when a note is present, in gray at 8 points.
                    var kucukNotF = new iTextSharp.text.Font(bf, 8, iTextSharp.text.Font.NORMAL, new BaseColor(100, 100, 100));
                    document.Add(new iTextSharp.text.Paragraph(d.KayitBilgisi, kucukNotF) { Alignment = Element.ALIGN_CENTER, SpacingBefore = 10 });
                }

                // Closing the document writes out the remaining PDF content, so it has to run
                // inside the using block while the stream is still open.
                document.Close();
            }
        }

        /// <summary>
        /// Wraps the label/value pairs in a borderless one-column nested table, so they stack
        /// vertically inside a single outer cell with 3 points of padding.
        /// </summary>
        private static PdfPCell InfoCell((string etiket, string deger)[] satirlar, iTextSharp.text.Font lbl, iTextSharp.text.Font val)
        {
            var t = new PdfPTable(1) { WidthPercentage = 100 };
            foreach (var (etiket, deger) in satirlar)
            {
                var p = new iTextSharp.text.Phrase();
                p.Add(new Chunk(etiket + " ", lbl));
                p.Add(new Chunk(deger ?? "", val));
                t.AddCell(new PdfPCell(p) { Border = 0, Padding = 1.5f });
            }
            return new PdfPCell(t) { Padding = 3 };
        }

        /// <summary>
        /// Null text prints as an empty cell, so the count of cells per row stays intact.
        /// </summary>
        private static void PdfHucre(PdfPTable t, string metin, iTextSharp.text.Font f, int hiza)
        {
            t.AddCell(new PdfPCell(new iTextSharp.text.Phrase(metin ?? "", f)) { HorizontalAlignment = hiza, Padding = 3 });
        }
        #endregion

        #region Excel export (MiniExcel)
        /// <summary>
        /// There is no separate save method for Excel, unlike the PDF path. The dialog, the row
        /// mapping and the write all happen here, and a cancel returns null.
        /// </summary>
        public static string ExcelDialogKaydet(LoadingFormData d)
        {
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = $"LoadingForm_{d.Tarih:yyyyMMdd_HHmmss}.xlsx"
            };
            if (sfd.ShowDialog() != true) return null;

            // Each row becomes a dictionary keyed by column title, and with printHeader the keys
            // form the header row. Only the product lines are written, with no totals row, and
            // NetAgirlik stays a number rather than formatted text.
            var rows = d.Satirlar.Select(r => new Dictionary<string, object>
            {
                ["Address Code"] = r.AdresKodu,
                ["Label No"] = r.EtiketNo,
                ["Stock Code"] = r.StokKodu,
                ["Stock Name"] = r.StokAdi,
                ["Region"] = r.Bolge,
                ["Batch"] = r.Parti,
                ["GGN Lot"] = r.GgnLot,
                ["Net Weight (kg)"] = r.NetAgirlik
            }).ToList();

            // overwriteFile: true lets an existing file at the chosen path be replaced.
            MiniExcel.SaveAs(sfd.FileName, rows, printHeader: true, sheetName: "Sheet1", excelType: ExcelType.UNKNOWN, overwriteFile: true);
            return sfd.FileName;
        }
        #endregion

        // Ürün tablosu sütun başlıkları
        private static readonly string[] _basliklar = {
            "Address Code", "Label No", "Stock Code", "Stock Name", "Region", "Batch", "GGN Lot", "Net Weight (kg)"
        };
    }
}
