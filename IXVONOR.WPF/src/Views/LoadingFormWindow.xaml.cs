/*
 * Previews a loading form built from LoadingFormData and lets the user print it, save it as PDF or
 * Excel, or close the window. The data given to the constructor is kept, so every action rebuilds
 * its output from the same source through LoadingFormBelge. Export results and errors are reported
 * with BilgiMesajWindow.
 */
using IXVONOR.WPF.Helpers;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class LoadingFormWindow : Window
    {
        private readonly LoadingFormData _data;

        public LoadingFormWindow(LoadingFormData data)
        {
            InitializeComponent();
            _data = data;
            Preview.Document = LoadingFormBelge.BuildFlowDocument(data);
        }

        private void Yazdir_Click(object sender, RoutedEventArgs e)
        {
            var pd = new PrintDialog();
            // Landscape is tried first. If the print ticket cannot be set, the error is ignored
            // and the dialog opens with its default orientation.
            try
            {
                pd.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
            }
            catch { }

            if (pd.ShowDialog() != true) return;

            // A separate document is built for printing, so sizing it to the page leaves the
            // on-screen preview unchanged.
            var doc = LoadingFormBelge.BuildFlowDocument(_data);
            doc.PageWidth = pd.PrintableAreaWidth;
            doc.PageHeight = pd.PrintableAreaHeight;
            // 36 device-independent units equal 0.375 inch at 96 units per inch.
            doc.PagePadding = new Thickness(36);
            // An unbounded column width keeps a single column across the page instead of several
            // narrow ones.
            doc.ColumnWidth = double.PositiveInfinity;

            pd.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "Loading Form");
        }

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = LoadingFormBelge.PdfDialogKaydet(_data);
                // A null path shows no message.
                if (path != null)
                    BilgiMesajWindow.Goster("PDF Kaydedildi", "PDF oluşturuldu:\n" + path, BilgiMesajWindow.BilgiTipi.Basari);
            }
            catch (Exception ex)
            {
                // Any failure is shown as a warning, and the window stays open.
                BilgiMesajWindow.Goster("PDF Hatası", ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = LoadingFormBelge.ExcelDialogKaydet(_data);
                if (path != null)
                    BilgiMesajWindow.Goster("Excel Kaydedildi", "Excel oluşturuldu:\n" + path, BilgiMesajWindow.BilgiTipi.Basari);
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Excel Hatası", ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Kapat_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes the window in the same way as the Kapat button.
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        }
    }
}
