/*
 * Provides a modal picker that lists users sorted by KullaniciAdi, narrows the list as the search
 * text changes, and exposes the chosen user through SeciliKullanici. The constructor builds a full
 * list and a filtered list. Only the filtered list is bound to the ListBox, and the search handler
 * rebuilds it. A true dialog result tells the caller that a user was chosen.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IXVONOR.Core.Entities;

namespace IXVONOR.WPF.Views
{
    public partial class KullaniciSecWindow : Window
    {
        /// <summary>
        /// This sorted master list is only read after construction, so each search starts again
        /// from every user.
        /// </summary>
        private ObservableCollection<IxvonorKullanici> _tumKullanicilar;
        /// <summary>
        /// The same instance stays bound as the ItemsSource and is emptied and refilled in place
        /// rather than replaced.
        /// </summary>
        private ObservableCollection<IxvonorKullanici> _filtrelenmisKullanicilar;

        public IxvonorKullanici SeciliKullanici { get; private set; }

        public KullaniciSecWindow(ObservableCollection<IxvonorKullanici> kullaniciListesi)
        {
            InitializeComponent();
            
            // Sıralı kopya oluştur
            _tumKullanicilar = new ObservableCollection<IxvonorKullanici>(
                kullaniciListesi.OrderBy(k => k.KullaniciAdi)
            );
            _filtrelenmisKullanicilar = new ObservableCollection<IxvonorKullanici>(_tumKullanicilar);
            
            KullaniciListBox.ItemsSource = _filtrelenmisKullanicilar;
        }

        private void AramaTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text matches every user, because Contains with an empty string is true.
            var aramaMetni = AramaTextBox.Text?.ToLower() ?? "";
            
            _filtrelenmisKullanicilar.Clear();
            foreach (var kullanici in _tumKullanicilar)
            {
                // Matches a lower-cased substring of KullaniciAdi or AdiSoyadi, and a null name
                // counts as no match. For example, "po" keeps a user whose KullaniciAdi is
                // "Depo1". The sorted order is kept.
                if (kullanici.KullaniciAdi?.ToLower().Contains(aramaMetni) == true ||
                    kullanici.AdiSoyadi?.ToLower().Contains(aramaMetni) == true)
                {
                    _filtrelenmisKullanicilar.Add(kullanici);
                }
            }
        }

        private void KullaniciListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the list during a search removes the selected item, which fires this
            // handler again and sets SeciliKullanici to null.
            SeciliKullanici = KullaniciListBox.SelectedItem as IxvonorKullanici;
        }

        private void SecButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, a warning is shown and the window stays open.
            if (SeciliKullanici == null)
            {
                BilgiMesajWindow.Goster("Uyarı", "Lütfen bir kullanıcı seçin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            
            DialogResult = true;
            Close();
        }

        private void IptalButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
