/*
 * Base class for the screen view models. It supplies property-change notification, a busy flag and
 * a status text. Its two wrappers run a delegate, log any exception through ErrorLogger and turn
 * it into a status message instead of letting it propagate. Derived classes must implement
 * LoadAsync.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        // Alanlar
        private bool _isBusy;
        private string _statusMessage;

        // Olaylar
        public event PropertyChangedEventHandler PropertyChanged;

        // Özellikler
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        // Metodlar
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// IsBusy is raised before the awaited action and lowered in finally, so it clears whether
        /// the action completes or throws; callerName only labels the log entry.
        /// </summary>
        protected async Task SafeExecuteAsync(Func<Task> action, string callerName = "")
        {
            try
            {
                IsBusy = true;
                await action();
            }
            catch (Exception ex)
            {
                // The log source uses the runtime type name, so a derived class logs as itself,
                // e.g. 'BolgeEditViewModel.Save' when callerName is 'Save'.
                var method = $"{GetType().Name}.{callerName}";
                ErrorLogger.Error($"SafeExecuteAsync hatası: {ex.Message}", ex, method);
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Unlike the async wrapper, this one does not touch IsBusy.
        /// </summary>
        protected void SafeExecute(Action action, string callerName = "")
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                var method = $"{GetType().Name}.{callerName}";
                ErrorLogger.Error($"SafeExecute hatası: {ex.Message}", ex, method);
                StatusMessage = $"Hata: {ex.Message}";
            }
        }

        public abstract Task LoadAsync();
    }
}
