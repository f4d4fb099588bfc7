/*
 * Login window that binds to a LoginViewModel and copies the password box into it by hand. When
 * the view model signals success, it opens the main window, registers it as the application's main
 * window, closes itself and shows the wait screen. On load it focuses the password box if a
 * username is already filled, otherwise the username box, then loads the company list using the
 * view model's connection string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _viewModel;

        public LoginWindow()
        {
            InitializeComponent();

            // Pressing the left button anywhere on the window drags it. DragMove throws
            // InvalidOperationException when the button is no longer down, so that case is
            // swallowed.
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    try { DragMove(); }
                    catch (InvalidOperationException) { }
                }
            };

            _viewModel = new LoginViewModel();
            DataContext = _viewModel;

            _viewModel.OnLoginSuccess += OnLoginSuccess;
            Loaded += async (s, e) =>
            {
                // If username is filled, focus on password
                if (!string.IsNullOrWhiteSpace(_viewModel.KullaniciAdi))
                {
                    SifreBox.Focus();
                }
                else
                {
                    KullaniciAdiTextBox.Focus();
                }
                // Firma listesini yukle
                await _viewModel.LoadFirmaListesiAsync(_viewModel.BuildConnectionString());
            };
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel vm)
            {
                // PasswordBox.Password is not a bindable dependency property, so each change is
                // pushed into the view model here.
                vm.Sifre = SifreBox.Password;
            }
        }

        private void KullaniciAdiTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter'a basinca parola kutusuna gec
            if (e.Key == Key.Return)
            {
                SifreBox.Focus();
                // The key is marked handled so Enter does no further key processing after moving
                // focus.
                e.Handled = true;
            }
        }

        private void OnLoginSuccess()
        {
            // Open main window
            var mainWindow = new MainWindow();
            // View models reach the main window through Application.Current.MainWindow.
            Application.Current.MainWindow = mainWindow;
            // The main window is shown before this one closes, so an open window remains
            // throughout the switch.
            mainWindow.Show();

            // Close login window
            this.Close();

            // Ana ekran yüklenirken giriş bekleme süresi (BeklemeAyarlari.GirisSn) kadar bekletilir
            IXVONOR.WPF.Services.BeklemeAyarlari.Goster(IXVONOR.WPF.Services.BeklemeAyarlari.GirisSn, mainWindow);
        }

        private void KapatButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this window.
            Application.Current.Shutdown();
        }
    }
}
