using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// *EditView düzenleme pencerelerinin ortak tabanı. XAML'deki KAYDET düğmesi Save_Click ile
    /// view model'in SaveCommand'ını çalıştırır; view model kaydı bitirip RequestClose'u
    /// tetiklediğinde pencere DialogResult = true ile kapanır (liste ekranı yalnız o zaman yenilenir).
    /// İPTAL (Cancel_Click) pencereyi DialogResult = false ile kapatır.
    /// </summary>
    public class BaseEditDialog : Window
    {
        private object _bagliViewModel;
        private Delegate _kapatmaIstegi;

        public BaseEditDialog()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            DataContextChanged += (s, e) => ViewModelBagla(e.NewValue);
        }

        /// <summary>
        /// View model'lerin ortak bir arayüzü yok; hepsi "event Action RequestClose" taşır.
        /// Olay yansıma ile bulunur ve eski view model'in olayından ayrılınır.
        /// </summary>
        private void ViewModelBagla(object vm)
        {
            if (_bagliViewModel != null && _kapatmaIstegi != null)
                _bagliViewModel.GetType().GetEvent("RequestClose")?.RemoveEventHandler(_bagliViewModel, _kapatmaIstegi);
            _bagliViewModel = null;
            _kapatmaIstegi = null;

            var olay = vm?.GetType().GetEvent("RequestClose");
            if (olay == null || olay.EventHandlerType != typeof(Action)) return;
            _kapatmaIstegi = new Action(KapatmaIstendi);
            olay.AddEventHandler(vm, _kapatmaIstegi);
            _bagliViewModel = vm;
        }

        private void KapatmaIstendi()
        {
            // RequestClose yalnız kayıt bitince gelir; DialogResult ataması pencereyi kapatır.
            DialogResult = true;
        }

        protected void Save_Click(object sender, RoutedEventArgs e)
        {
            // Enter (KAYDET IsDefault) odaktaki kutuyu terk ettirmez: son yazılan metin önce view model'e yazılır.
            if (Keyboard.FocusedElement is TextBox kutu) kutu.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            var komut = DataContext?.GetType().GetProperty("SaveCommand")?.GetValue(DataContext) as ICommand;
            if (komut == null || !komut.CanExecute(null)) return;
            komut.Execute(null);
        }

        protected void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
