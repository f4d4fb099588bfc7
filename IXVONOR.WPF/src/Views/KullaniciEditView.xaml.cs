/*
 * Copies text between the PasswordBox and the view model's Sifre property in both directions,
 * because PasswordBox.Password cannot be data-bound.
 */
using IXVONOR.WPF.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class KullaniciEditView : BaseEditDialog
    {
        public KullaniciEditView()
        {
            InitializeComponent();
            
            // PasswordBox binding için özel işlem
            SifreBox.PasswordChanged += (s, e) =>
            {
                if (DataContext is KullaniciEditViewModel vm)
                {
                    // This runs on every change to the box, so Sifre always holds the text
                    // currently typed.
                    vm.Sifre = SifreBox.Password;
                }
            };

            // ViewModel değiştiğinde şifreyi güncelle
            this.DataContextChanged += (s, e) =>
            {
                if (DataContext is KullaniciEditViewModel vm)
                {
                    // Setting Password raises PasswordChanged, which writes the same value
                    // straight back to Sifre.
                    SifreBox.Password = vm.Sifre;
                }
            };
        }
    }
}
