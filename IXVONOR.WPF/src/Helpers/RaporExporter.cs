/*
 * Writes a tabular report, given as a list of headers plus one object array per row, to an .xlsx
 * file through MiniExcel or a landscape A4 PDF through iTextSharp. The dialog variants ask for a
 * path with a timestamped default name. They return null when the user cancels, and otherwise
 * return the chosen path after writing. Both writers take the column count from the headers: short
 * rows are padded with null and values past the last header are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MiniExcelLibs;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Font = iTextSharp.text.Font;

namespace IXVONOR.WPF.Helpers
{
    // Raporlama yardımcıları: sonuç kümesini Excel (MiniExcel ile, Office gerektirmez)
    // veya PDF (iTextSharp ile) dosyasına yazar.
    public static class RaporExporter
    {
        // --- Excel ---------------------------------------------------------
        public static string ExcelDialogKaydet(string varsayilanAd, IList<string> basliklar, IList<object[]> satirlar)
        {
            // The default name is the given name plus a yyyyMMdd_HHmmss timestamp, so repeated
            // exports do not suggest the same file.
            var dlg = new SaveFileDialog
            {
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = $"{varsayilanAd}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            };
            // ShowDialog returns a nullable bool, so both cancel and close count as "not true" and
            // nothing is written.
            if (dlg.ShowDialog() != true) return null;

            ExcelKaydet(dlg.FileName, basliklar, satirlar);
            return dlg.FileName;
        }

        public static void ExcelKaydet(string yol, IList<string> basliklar, IList<object[]> satirlar)
        {
            // Each row becomes a dictionary keyed by header text. Duplicate headers share one key,
            // so only the last of those columns survives.
            var rows = new List<Dictionary<string, object>>();
            foreach (var satir in satirlar)
            {
                var sozluk = new Dictionary<string, object>();
                for (int i = 0; i < basliklar.Count; i++)
                    sozluk[basliklar[i]] = i < satir.Length ? satir[i] : null;
                rows.Add(sozluk);
            }
            // overwriteFile lets MiniExcel replace a file that the dialog already confirmed.
            MiniExcel.SaveAs(yol, rows, printHeader: true, overwriteFile: true);
        }

        // --- PDF -----------------------------------------------------------
        public static string PdfDialogKaydet(string varsayilanAd, string raporBasligi,
            IList<string> basliklar, IList<object[]> satirlar,
            IList<bool> sayisalMi = null, IList<float> genislikler = null)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "PDF Dosyası (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = $"{varsayilanAd}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
            };
            if (dlg.ShowDialog() != true) return null;

            PdfKaydet(dlg.FileName, raporBasligi, basliklar, satirlar, sayisalMi, genislikler);
            return dlg.FileName;
        }

        public static void PdfKaydet(string yol, string raporBasligi, IList<string> basliklar,
            IList<object[]> satirlar, IList<bool> sayisalMi = null, IList<float> genislikler = null)
        {
            // FileMode.Create truncates an existing file, and the stream stays open until the
            // document is closed.
            using (var fs = new FileStream(yol, FileMode.Create))
            {
                // Rotated A4 is landscape, with margins of 15 pt on the left and right and 20 pt
                // on the top and bottom.
                var doc = new Document(PageSize.A4.Rotate(), 15f, 15f, 20f, 20f);
                PdfWriter.GetInstance(doc, fs);
                doc.Open();

                // Arial is loaded from the Windows fonts folder and embedded with Identity-H
                // encoding, so Turkish characters render. The export depends on arial.ttf being
                // present there.
                var arial = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                var bf = BaseFont.CreateFont(System.IO.Path.Combine(arial, "arial.ttf"),
                    BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                var fontTitle = new Font(bf, 16, Font.BOLD);
                var fontInfo = new Font(bf, 10, Font.ITALIC);
                var fontHeader = new Font(bf, 8.5f, Font.BOLD);
                var fontData = new Font(bf, 8, Font.NORMAL);

                doc.Add(new Paragraph(raporBasligi, fontTitle) { Alignment = Element.ALIGN_CENTER });
                // The record count is the number of data rows passed in.
                doc.Add(new Paragraph($"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}  |  Toplam Kayıt: {satirlar.Count}", fontInfo)
                { Alignment = Element.ALIGN_CENTER, SpacingAfter = 15 });

                var table = new PdfPTable(basliklar.Count) { WidthPercentage = 100 };
                // Widths are relative and applied only when there is one per header; otherwise the
                // columns share the width equally.
                if (genislikler != null && genislikler.Count == basliklar.Count)
                    table.SetWidths(genislikler.ToArray());

                foreach (var b in basliklar)
                {
                    var cell = new PdfPCell(new Phrase(b, fontHeader))
                    {
                        BackgroundColor = new BaseColor(230, 235, 245),
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        Padding = 4
                    };
                    table.AddCell(cell);
                }

                foreach (var satir in satirlar)
                {
                    for (int i = 0; i < basliklar.Count; i++)
                    {
                        var deger = i < satir.Length ? satir[i] : null;
                        // A column is right-aligned only when its flag exists and is true, so a
                        // missing or short flag list leaves columns left-aligned.
                        bool sayisal = sayisalMi != null && i < sayisalMi.Count && sayisalMi[i];
                        table.AddCell(new PdfPCell(new Phrase(HucreMetni(deger), fontData))
                        {
                            HorizontalAlignment = sayisal ? Element.ALIGN_RIGHT : Element.ALIGN_LEFT,
                            Padding = 3
                        });
                    }
                }

                doc.Add(table);
                // Closing the document writes the PDF trailer before the using block disposes the
                // stream.
                doc.Close();
            }
        }

        /// <summary>
        /// Null becomes empty text, and double, decimal and float get two decimals with culture
        /// grouping. For example, 1234.5 shows as "1,234.50" under en-US, and any other type uses
        /// its own ToString.
        /// </summary>
        private static string HucreMetni(object deger)
            => deger == null ? "" : (deger is double d ? d.ToString("N2")
                : deger is decimal dec ? dec.ToString("N2")
                : deger is float f ? f.ToString("N2")
                : deger.ToString());
    }
}
