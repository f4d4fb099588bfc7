/*
 * Code-behind for an embedded panel that lets the user group a DataGrid's rows by dragging a
 * column header onto a group panel, and reorder the resulting group chips by dragging them. The
 * two drags carry different custom DataObject formats, so GroupPanel_Drop can tell them apart, and
 * it checks the reorder format first. Every drop or chip removal is passed to the view model taken
 * from DataContext; if DataContext is not that view model, these actions do nothing. Two
 * converters support the XAML: one sums a numeric property of HammaddeEnvanterSatiri rows across
 * nested groups, and the other maps a zero count to Visible.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>Hammadde Envanteri gömülü panel kodu.</summary>
    public partial class HammaddeEnvanterView : UserControl
    {
        public HammaddeEnvanterView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null whenever DataContext is not a HammaddeEnvanterViewModel; the handlers that call the
        /// view model check for this first.
        /// </summary>
        private HammaddeEnvanterViewModel Vm => DataContext as HammaddeEnvanterViewModel;

        // --------- Üstüne sürükle-bırak gruplama ---------
        private const string GroupDragFormat = "IXVONOR_GROUPFIELD";
        /// <summary>
        /// Press position relative to the root element (GetPosition(null)); the move handler
        /// measures drag distance from it.
        /// </summary>
        private Point _dragStart;

        private void HareketGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
        }

        private void HareketGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(null);
            // Movement below the system minimum on both axes counts as a click; e.g. with a
            // minimum of 4, a move of 2 px across and 3 px down starts nothing.
            if (System.Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Sadece sütun başlığından başlatılan sürükleme; satırda sürükleme gruplama tetiklemesin.
            var header = FindAncestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
            // A header with no column is ignored.
            if (header?.Column == null) return;

            string propertyPath = null;
            // The grouping property comes from a text column's binding path, falls back to
            // SortMemberPath, and no drag starts if both are blank.
            if (header.Column is DataGridTextColumn textColumn &&
                textColumn.Binding is System.Windows.Data.Binding binding)
            {
                propertyPath = binding.Path?.Path;
            }
            if (string.IsNullOrWhiteSpace(propertyPath) && header.Column.SortMemberPath != null)
                propertyPath = header.Column.SortMemberPath;
            if (string.IsNullOrWhiteSpace(propertyPath)) return;

            // The payload is "path|display"; for a header "Miktar" bound to Miktar it is
            // "Miktar|Miktar", and a null header reuses the path.
            var display = header.Column.Header?.ToString() ?? propertyPath;
            var data = new DataObject();
            data.SetData(GroupDragFormat, propertyPath + "|" + display);
            // DoDragDrop blocks until the drop completes or is cancelled.
            DragDrop.DoDragDrop(header, data, DragDropEffects.Move);
        }

        private void GroupPanel_DragOver(object sender, DragEventArgs e)
        {
            // Only the two group formats are accepted as a move; marking the event handled stops
            // other handlers from changing the effect.
            e.Effects = e.Data.GetDataPresent(GroupDragFormat) || e.Data.GetDataPresent(GroupReorderFormat)
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void GroupPanel_Drop(object sender, DragEventArgs e)
        {
            if (Vm == null) return;

            // Çip yeniden sıralama
            if (e.Data.GetDataPresent(GroupReorderFormat))
            {
                // A chip drag carries only the field's property path; the target index is the chip
                // under the pointer, or -1 on empty panel space.
                if (e.Data.GetData(GroupReorderFormat) is string sourcePath && !string.IsNullOrWhiteSpace(sourcePath))
                    Vm.MoveGroupField(sourcePath, GetChipDropIndex(e));
                return;
            }

            if (!e.Data.GetDataPresent(GroupDragFormat)) return;
            var payload = e.Data.GetData(GroupDragFormat) as string;
            if (string.IsNullOrWhiteSpace(payload)) return;
            // The first part is the property path and the second the display text; a display text
            // that itself contains '|' keeps only the part before it.
            var parts = payload.Split('|');
            var prop = parts[0];
            var disp = parts.Length > 1 ? parts[1] : prop;
            Vm.AddGroupField(prop, disp);
        }

        // --------- Çipten başlatılan sürükle-bırak (sıra değiştirme) ---------
        private const string GroupReorderFormat = "IXVONOR_GROUPREORDER";
        private Point _chipDragStart;
        /// <summary>
        /// The chip field under the last press; it is only set by
        /// GroupChip_PreviewMouseLeftButtonDown.
        /// </summary>
        private HareketGroupField _draggingChip;

        private void GroupChip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _chipDragStart = e.GetPosition(null);
            _draggingChip = (sender as FrameworkElement)?.DataContext as HareketGroupField;
        }

        private void GroupChip_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggingChip == null) return;
            // Moving the pointer over a button inside the chip does not start a reorder, so the
            // button still receives its click.
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) != null) return; // kaldır düğmesi

            var pos = e.GetPosition(null);
            if (Math.Abs(pos.X - _chipDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _chipDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var field = _draggingChip;
            // Cleared before the drag starts, so one press starts at most one reorder drag.
            _draggingChip = null;

            var data = new DataObject();
            data.SetData(GroupReorderFormat, field.PropertyPath);
            DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);
        }

        /// <summary>Bırakılan noktanın altındaki çipin indeksini döndürür (yoksa -1).</summary>
        private int GetChipDropIndex(DragEventArgs e)
        {
            if (GroupItemsControl == null || Vm == null) return -1;
            var pos = e.GetPosition(GroupItemsControl);
            // Hit-tests at the drop point and walks up to the item's ContentPresenter, whose
            // DataContext is the chip's field; its position in GroupFields is the index.
            var element = GroupItemsControl.InputHitTest(pos) as DependencyObject;
            var presenter = FindAncestor<ContentPresenter>(element);
            var field = presenter?.DataContext as HareketGroupField;
            return field == null ? -1 : Vm.GroupFields.IndexOf(field);
        }

        private void RemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // The button's Tag carries the property path of the group field to remove.
            if (sender is Button btn && btn.Tag is string propertyPath)
                Vm.RemoveGroupField(propertyPath);
        }

        /// <summary>Görsel ağacında istenen türe en yakın üst öğeyi bulur.</summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // Starts with the given element itself, so an element that already is a T is returned
            // as is.
            while (current != null)
            {
                if (current is T match) return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the panel is not hosted in a window, in which case
            // nothing closes.
            Window.GetWindow(this)?.Close();
        }
    }

    /// <summary>Grup içindeki satırların verilen sayısal alanını toplar.</summary>
    public class EnvanterGroupSumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A group's item list arrives here as the value, and the property name arrives as the
            // converter parameter.
            var items = value as IEnumerable;
            var propertyName = parameter as string;
            if (items == null || string.IsNullOrWhiteSpace(propertyName)) return "0,00";

            // Public instance property lookup by exact name; an unknown name falls back to "0,00".
            var property = typeof(HammaddeEnvanterSatiri).GetProperty(propertyName);
            if (property == null) return "0,00";

            // "N2" formats with two decimals using the current culture.
            return Topla(items, property).ToString("N2");
        }

        private double Topla(IEnumerable items, PropertyInfo pi)
        {
            double toplam = 0d;
            foreach (var item in items)
            {
                // Subgroups are summed recursively, so a parent group's total includes every
                // nested row; e.g. subgroups holding 1.5 and 2 give 3.5.
                if (item is CollectionViewGroup group)
                {
                    toplam += Topla(group.Items, pi);
                }
                else if (item is HammaddeEnvanterSatiri satir)
                {
                    var deger = pi.GetValue(satir);
                    if (deger != null)
                    {
                        // Values that cannot be converted to double are skipped rather than
                        // failing the binding.
                        try { toplam += System.Convert.ToDouble(deger); }
                        catch { }
                    }
                }
            }
            return toplam;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Sayı 0 ise Visible, değilse Collapsed döndürür.</summary>
    public class EnvanterZeroCountToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int sayi = 0;
            // Null converts to 0 and unconvertible values keep 0, so both show the element; e.g. 3
            // gives Collapsed.
            try { sayi = System.Convert.ToInt32(value); }
            catch { }
            return sayi == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
