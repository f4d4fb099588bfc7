/*
 * Main application window. It creates its MainWindowViewModel, and once loaded it fills in the
 * signed-in user's names from CurrentUserSession and navigates to the dashboard. Logging out or
 * closing the window clears the session user and permissions. Logging out also opens a fresh login
 * window before this one closes.
 */
using System.Windows;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();

            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadUserInfo();

            // Navigate to Dashboard on startup
            _viewModel.NavigateToDashboard();
        }

        private void LoadUserInfo()
        {
            // Without an authenticated session, the name fields keep whatever the markup gives
            // them.
            if (CurrentUserSession.IsAuthenticated)
            {
                UserNameText.Text = CurrentUserSession.User.KullaniciAdi;
                UserFullNameText.Text = CurrentUserSession.User.AdiSoyadi;
            }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // Clear session
            CurrentUserSession.User = null;
            CurrentUserSession.Permissions = null;

            // Show login window
            var loginWindow = new LoginWindow();
            // The login window opens before this one closes, so an open window always remains.
            loginWindow.Show();

            // Close main window
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clear session on close
            CurrentUserSession.User = null;
            CurrentUserSession.Permissions = null;
        }
    }
}
