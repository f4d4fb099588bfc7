/*
 * Lets the user build and reorder grouping fields by drag-and-drop, and drives the customer and
 * stock filter combo boxes. A column header drag carries "path|title" under GroupDragFormat, and
 * dropping it on the panel calls AddGroupField. A chip drag carries only the chip's PropertyPath
 * under GroupReorderFormat, and dropping it calls MoveGroupField with an index found by
 * hit-testing. In each flow, the press handler records a start point, and the move handler starts
 * the drag only past the system drag distance. The combo boxes push typed text into the view
 * model's search text and send the selected item's LogicalRef to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Hareket Listesi ekranı: müşteri/stok filtre kutuları ve sütun başlıklarının
    /// gruplama paneline sürüklenmesiyle oluşturulan gruplama alanları (Vm.GroupFields).
    /// Panel içindeki grup çipleri sürüklenerek yeniden sıralanabilir ve kaldırılabilir.
    /// </summary>
    public partial class HareketListView : UserControl
    {
        // Sütun başlığından panoya bırakılan verinin biçimi ("özellik|başlık").
        private const string GroupDragFormat = "IXVONOR_GROUPFIELD";
        /// <summary>
        /// Mouse-down position relative to the window root, so it can be compared with positions
        /// read the same way in the move handler.
        /// </summary>
        private Point _dragStart;

        // Grup çipi panel içinde yeniden sıralanırken kullanılan ayrı biçim.
        private const string GroupReorderFormat = "IXVONOR_GROUPREORDER";
        /// <summary>
        /// The chip and its press point are captured together on press; the move handler needs both
        /// before it can start a reorder drag.
        /// </summary>
        private Point _chipDragStart;
        private HareketGroupField _draggingChip;

        public HareketListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the DataContext is not a HareketListViewModel; handlers that use the view
        /// model return early in that case.
        /// </summary>
        private HareketListViewModel Vm => DataContext as HareketListViewModel;


        private void HareketGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
        }

        private void HareketGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            Point p = e.GetPosition(null);
            // A drag begins only when the movement reaches the system minimum on either axis. For
            // example, with a 4 px minimum, moving 3 px right and 2 px down still counts as a
            // click.
            if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Sürükleme yalnızca bir sütun başlığından başlar; bağlama yolu
            // türetilemeyen sütunlar gruplamaya alınmaz.
            var header = FindAncestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
            // Presses on cells or outside any header have no DataGridColumnHeader ancestor, so no
            // drag starts from them.
            if (header?.Column == null) return;
            string prop = null;
            // Only a DataGridTextColumn with a plain Binding yields a path; template columns and
            // other binding types leave prop null and are ignored.
            if (header.Column is DataGridTextColumn textCol &&
                textCol.Binding is System.Windows.Data.Binding b)
                prop = b.Path?.Path;
            if (string.IsNullOrWhiteSpace(prop))
                return;
            // Falls back to the property path when the column has no header, so the chip always
            // has a title.
            string title = header.Column.Header?.ToString() ?? prop;
            DataObject data = new DataObject();
            // The drop side splits on '|' and keeps only the second part as the title, so a header
            // "A|B" arrives as title "A".
            data.SetData(GroupDragFormat, prop + "|" + title);
            // DragDrop.DoDragDrop blocks until the drop completes or is cancelled.
            DragDrop.DoDragDrop(header, data, DragDropEffects.Move);
        }

        private void GroupPanel_DragOver(object sender, DragEventArgs e)
        {
            // The panel accepts both formats; marking the event handled keeps other handlers from
            // overriding the effect.
            e.Effects = (e.Data.GetDataPresent(GroupDragFormat) ||
                         e.Data.GetDataPresent(GroupReorderFormat))
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void GroupPanel_Drop(object sender, DragEventArgs e)
        {
            if (Vm == null) return;

            // Panel içindeki bir çip bırakıldıysa yalnızca sırası değişir.
            if (e.Data.GetDataPresent(GroupReorderFormat))
            {
                // A reorder payload is only the property path; the view model finds the field by
                // that path.
                string prop = e.Data.GetData(GroupReorderFormat) as string;
                if (!string.IsNullOrWhiteSpace(prop))
                    Vm.MoveGroupField(prop, GetChipDropIndex(e));
                return;
            }

            if (!e.Data.GetDataPresent(GroupDragFormat)) return;
            string payload = e.Data.GetData(GroupDragFormat) as string;
            if (string.IsNullOrWhiteSpace(payload)) return;
            // A payload without '|' gives one part, so the path is also used as the title.
            string[] parts = payload.Split('|');
            string p = parts[0];
            string t = parts.Length > 1 ? parts[1] : p;
            Vm.AddGroupField(p, t);
        }

        // Çipin bırakıldığı konum: ItemsControl üzerinde hit-test → ContentPresenter →
        // DataContext'teki grup alanının sırası; bulunamazsa -1 = SONA.
        private int GetChipDropIndex(DragEventArgs e)
        {
            // The hit point is taken relative to the ItemsControl, and the result is used as the
            // insertion index.
            if (GroupItemsControl == null || Vm == null) return -1;
            Point p = e.GetPosition(GroupItemsControl);
            DependencyObject hit = GroupItemsControl.InputHitTest(p) as DependencyObject;
            var cp = FindAncestor<ContentPresenter>(hit);
            // A drop in a gap between chips finds no ContentPresenter holding a group field. An
            // item that is not in GroupFields makes IndexOf return -1. In both cases the result is
            // -1, which means the end of the list.
            if (cp?.DataContext is HareketGroupField item)
                return Vm.GroupFields.IndexOf(item);
            return -1;
        }

        private void GroupChip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _chipDragStart = e.GetPosition(null);
            // If the pressed element's DataContext is not a HareketGroupField, this is null and
            // the move handler does nothing.
            _draggingChip = (sender as FrameworkElement)?.DataContext as HareketGroupField;
        }

        private void GroupChip_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggingChip == null) return;
            // Çip üzerindeki kaldırma butonu tıklanırken sürükleme başlamaz.
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) != null) return;
            Point p = e.GetPosition(null);
            if (Math.Abs(p.X - _chipDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _chipDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            var item = _draggingChip;
            // Cleared before the drag starts, so further mouse moves cannot start a second drag
            // until the chip is pressed again.
            _draggingChip = null;
            DataObject data = new DataObject();
            data.SetData(GroupReorderFormat, item.PropertyPath);
            DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);
        }

        /// <summary>
        /// Checks the starting element itself first, then walks up the visual parents; returns null
        /// when it reaches the root or starts from null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T hit) return hit;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        // Grup çipindeki butonun Tag'i kaldırılacak alanın yolunu taşır.
        private void RemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // The path comes from the button's Tag string; a button without a string Tag does
            // nothing.
            if (sender is Button btn && btn.Tag is string path)
            {
                Vm.RemoveGroupField(path);
            }
        }

        private void CbStok_KeyUp(object sender, KeyEventArgs e)
        {
            // Navigation and commit keys skip the search, so they do not reopen the drop-down or
            // resend the text.
            if (e.Key == Key.Return || e.Key == Key.Tab || e.Key == Key.Escape) return;
            if (Vm == null) return;
            var cb = (ComboBox)sender;
            // Opens the drop-down on typing, so the filtered list is visible while the user types.
            if (!cb.IsDropDownOpen)
                cb.IsDropDownOpen = true;
            Vm.StokSearchText = cb.Text;
        }

        private void CbStok_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Vm == null) return;
            var cb = (ComboBox)sender;
            // SelectionChanged also fires when SelectedItem is set to null by the clear button.
            // The type test fails then, so nothing is sent to the view model.
            if (cb.SelectedItem is StokDto stok)
            {
                Vm.SetSecilenStok(stok.LogicalRef);
                // Replaces the partial search text with the item's full display text.
                cb.Text = stok.DisplayText;
            }
        }

        private void BtnClearStok_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            Vm.ClearStokSelection();
            // The view model is cleared first, and resetting SelectedItem triggers
            // SelectionChanged, which then does nothing because the item is null.
            CbStok.SelectedItem = null;
            CbStok.Text = string.Empty;
        }

        private void CbMusteri_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab || e.Key == Key.Escape) return;
            if (Vm == null) return;
            var cb = (ComboBox)sender;
            if (!cb.IsDropDownOpen)
                cb.IsDropDownOpen = true;
            Vm.MusteriSearchText = cb.Text;
        }

        private void CbMusteri_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Vm == null) return;
            var cb = (ComboBox)sender;
            // Same flow as the stock box, but matching MusteriDisplayItem.
            if (cb.SelectedItem is MusteriDisplayItem musteri)
            {
                Vm.SetSecilenMusteri(musteri.LogicalRef);
                cb.Text = musteri.DisplayText;
            }
        }

        private void BtnClearMusteri_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            Vm.ClearMusteriSelection();
            // As with stock, this clears the view model before the combo box.
            CbMusteri.SelectedItem = null;
            CbMusteri.Text = string.Empty;
        }
    }
}
