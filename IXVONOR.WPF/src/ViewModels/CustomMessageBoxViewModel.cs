/*
 * Backs a message box window with three choices. Each command stores its choice in the window's
 * Result and closes the window, so the caller reads Result once the window has closed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using IXVONOR.WPF.Views;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace IXVONOR.WPF.ViewModels
{
    public class CustomMessageBoxViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The window this view model writes its result into, passed in by the caller at
        /// construction.
        /// </summary>
        private readonly CustomMessageBoxWindow _window;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set once in the constructor, so no change notification is ever raised for them.
        /// </summary>
        public string Title { get; }
        public string Message { get; }
        public ICommand SaveAndCloseCommand { get; }
        public ICommand DiscardCommand { get; }
        public ICommand CancelCommand { get; }

        public CustomMessageBoxViewModel(string title, string message, CustomMessageBoxWindow window)
        {
            Title = title;
            Message = message;
            _window = window;

            SaveAndCloseCommand = new RelayCommand(SaveAndClose);
            DiscardCommand = new RelayCommand(Discard);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void SaveAndClose()
        {
            _window.Result = CustomMessageBoxWindow.MessageBoxResult.SaveAndClose;
            _window.Close();
        }

        private void Discard()
        {
            _window.Result = CustomMessageBoxWindow.MessageBoxResult.Discard;
            _window.Close();
        }

        private void Cancel()
        {
            _window.Result = CustomMessageBoxWindow.MessageBoxResult.Cancel;
            _window.Close();
        }
    }
}
