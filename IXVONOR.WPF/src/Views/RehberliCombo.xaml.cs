/*
 * Combines a combo box with a button that opens RehberWindow for searching and an optional "+"
 * button bound to EkleCommand. Dependency properties carry the items, the selection, the title,
 * the rehber columns, the styling and the sizes. Loaded then sets the visibility of the "+"
 * button, ties editable combo text to AramaMetni and picks a style if none was given. Rehber_Click
 * turns RehberKolonlari into a column list with KolonlariCoz and chooses the empty-list text with
 * BosMesajMetni. It then shows the window modally and copies the chosen record into the inner
 * combo box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Rehberli seçim kutusu: açılır kutu + aranabilir "Rehber" penceresi + "+" ile
    /// yeni kayıt ekleme butonu.
    /// </summary>
    public partial class RehberliCombo : UserControl
    {
        public static readonly DependencyProperty BaslikProperty = DependencyProperty.Register(
            nameof(Baslik), typeof(string), typeof(RehberliCombo), new PropertyMetadata(""));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(RehberliCombo), new PropertyMetadata(null));

        /// <summary>
        /// Two-way by default, so a plain binding in a caller's markup writes the picked item back
        /// to its source.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(RehberliCombo),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// The default path "DisplayText" becomes the single rehber column when RehberKolonlari
        /// yields no columns.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(
            nameof(DisplayMemberPath), typeof(string), typeof(RehberliCombo), new PropertyMetadata("DisplayText"));

        /// <summary>
        /// The change callback shows the "+" button only while a command is set.
        /// </summary>
        public static readonly DependencyProperty EkleCommandProperty = DependencyProperty.Register(
            nameof(EkleCommand), typeof(ICommand), typeof(RehberliCombo), new PropertyMetadata(null, EkleCommandDegisti));

        /// <summary>Yeni kayıt butonunun araç ipucu (ör. "Yeni Renk Ekle").</summary>
        public static readonly DependencyProperty EkleToolTipProperty = DependencyProperty.Register(
            nameof(EkleToolTip), typeof(string), typeof(RehberliCombo), new PropertyMetadata("Yeni kayıt ekle"));

        /// <summary>
        /// Rehber penceresinin tablo kolonları. "Başlık=Özellik;Başlık2=Özellik2" biçiminde verilir
        /// (Özellik boşsa kayıt ToString'i gösterilir). Boş bırakılırsa DisplayMemberPath tek kolon olur.
        /// </summary>
        public static readonly DependencyProperty RehberKolonlariProperty = DependencyProperty.Register(
            nameof(RehberKolonlari), typeof(string), typeof(RehberliCombo), new PropertyMetadata(null));

        /// <summary>Liste boşken rehberde gösterilecek açıklama (ör. hangi seçimin önce yapılması gerektiği).</summary>
        public static readonly DependencyProperty BosMesajProperty = DependencyProperty.Register(
            nameof(BosMesaj), typeof(string), typeof(RehberliCombo), new PropertyMetadata(null));

        /// <summary>Kutunun Style'ı; verilmezse KioskComboBox (ya da MaterialDesign) kullanılır.</summary>
        public static readonly DependencyProperty ComboStyleProperty = DependencyProperty.Register(
            nameof(ComboStyle), typeof(Style), typeof(RehberliCombo), new PropertyMetadata(null));

        /// <summary>True ise kutuya klavyeyle de arama yazılabilir (kutu yazısı AramaMetni'ne bağlanır).</summary>
        public static readonly DependencyProperty DuzenlenebilirProperty = DependencyProperty.Register(
            nameof(Duzenlenebilir), typeof(bool), typeof(RehberliCombo), new PropertyMetadata(false));

        /// <summary>
        /// Two-way by default like SelectedItem; when Duzenlenebilir is true, Loaded binds the
        /// combo text to it so typed text flows out.
        /// </summary>
        public static readonly DependencyProperty AramaMetniProperty = DependencyProperty.Register(
            nameof(AramaMetni), typeof(string), typeof(RehberliCombo),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// NaN leaves the width unset, which WPF treats as automatic sizing.
        /// </summary>
        public static readonly DependencyProperty ComboGenisligiProperty = DependencyProperty.Register(
            nameof(ComboGenisligi), typeof(double), typeof(RehberliCombo), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty ButonBoyutuProperty = DependencyProperty.Register(
            nameof(ButonBoyutu), typeof(double), typeof(RehberliCombo), new PropertyMetadata(32d));

        public RehberliCombo()
        {
            InitializeComponent();
            Loaded += RehberliCombo_Loaded;
        }

        public string Baslik
        {
            get { return (string)GetValue(BaslikProperty); }
            set { SetValue(BaslikProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public string DisplayMemberPath
        {
            get { return (string)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

        public ICommand EkleCommand
        {
            get { return (ICommand)GetValue(EkleCommandProperty); }
            set { SetValue(EkleCommandProperty, value); }
        }

        public string EkleToolTip
        {
            get { return (string)GetValue(EkleToolTipProperty); }
            set { SetValue(EkleToolTipProperty, value); }
        }

        public string RehberKolonlari
        {
            get { return (string)GetValue(RehberKolonlariProperty); }
            set { SetValue(RehberKolonlariProperty, value); }
        }

        public string BosMesaj
        {
            get { return (string)GetValue(BosMesajProperty); }
            set { SetValue(BosMesajProperty, value); }
        }

        public Style ComboStyle
        {
            get { return (Style)GetValue(ComboStyleProperty); }
            set { SetValue(ComboStyleProperty, value); }
        }

        public bool Duzenlenebilir
        {
            get { return (bool)GetValue(DuzenlenebilirProperty); }
            set { SetValue(DuzenlenebilirProperty, value); }
        }

        public string AramaMetni
        {
            get { return (string)GetValue(AramaMetniProperty); }
            set { SetValue(AramaMetniProperty, value); }
        }

        public double ComboGenisligi
        {
            get { return (double)GetValue(ComboGenisligiProperty); }
            set { SetValue(ComboGenisligiProperty, value); }
        }

        public double ButonBoyutu
        {
            get { return (double)GetValue(ButonBoyutuProperty); }
            set { SetValue(ButonBoyutuProperty, value); }
        }

        private static void EkleCommandDegisti(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var rehberliCombo = d as RehberliCombo;
            // The callback can run before EkleButonu exists; Loaded applies the same rule again
            // later.
            if (rehberliCombo?.EkleButonu == null) return;
            rehberliCombo.EkleButonu.Visibility = e.NewValue == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void RehberliCombo_Loaded(object sender, RoutedEventArgs e)
        {
            // A property-changed callback never runs for the default null value, so without this
            // line an unset EkleCommand would leave the button in whatever state its markup gives
            // it.
            EkleButonu.Visibility = EkleCommand == null ? Visibility.Collapsed : Visibility.Visible;

            // Düzenlenebilir modda kutu yazısı, dışarıdan bağlanmamışsa AramaMetni'ne bağlanır.
            if (Duzenlenebilir && BindingOperations.GetBinding(Combo, ComboBox.TextProperty) == null)
            {
                BindingOperations.SetBinding(Combo, ComboBox.TextProperty,
                    new Binding(nameof(AramaMetni)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }

            if (ComboStyle == null)
            {
                // Önce ekran kaynakları (KioskComboBox), sonra MaterialDesign'ın outlined ComboBox'ı —
                // hiçbiri yoksa kutu kendi varsayılan stiliyle çalışır.
                var style = (TryFindResource("KioskComboBox")
                          ?? TryFindResource("KioskCombo")
                          ?? TryFindResource("MaterialDesignOutlinedComboBox")) as Style;
                // Once ComboStyle is set here, later Loaded events skip the lookup.
                if (style != null) ComboStyle = style;
            }
        }

        private void Rehber_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Columns and empty-list text are worked out fresh on every click, so changes to
                // RehberKolonlari, Baslik or BosMesaj after load are used; Owner ties the rehber
                // window to the window that contains this control.
                var rehber = new RehberWindow(Baslik, ItemsSource, KolonlariCoz(), BosMesajMetni())
                {
                    Owner = Window.GetWindow(this)
                };

                // Cancelling, closing the window or a null record leaves the current selection
                // untouched.
                if (rehber.ShowDialog() == true && rehber.SeciliKayit != null)
                {
                    // The record is set on the inner Combo rather than directly on SelectedItem.
                    Combo.SelectedItem = rehber.SeciliKayit;
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the window is reported as a warning with
                // its message instead of propagating to the caller.
                BilgiMesajWindow.Goster("Rehber Açılamadı", ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Liste boşken rehberde gösterilecek açıklama: BosMesaj verilmişse o, yoksa listenin
        /// neden boş olabileceğini anlatan genel metin.
        /// </summary>
        private string BosMesajMetni()
        {
            // A caller's BosMesaj takes priority; otherwise the generic text below is built from
            // Baslik and starts with " listesi boş." when Baslik is empty.
            if (!string.IsNullOrWhiteSpace(BosMesaj)) return BosMesaj;
            return Baslik + " listesi boş.\n\n" +
                   "Bu liste ekrandaki diğer seçimlere göre süzülür (örneğin parti listesi seçili stoka göre gelir). " +
                   "Önce ilgili seçimi yapın ya da \"+\" ile yeni kayıt ekleyin.";
        }

        /// <summary>
        /// Rehber kolonlarını çözer: önce RehberKolonlari ("Başlık=Özellik;..."), o da yoksa
        /// DisplayMemberPath tek kolon.
        /// </summary>
        private IList<KeyValuePair<string, string>> KolonlariCoz()
        {
            var kolonlar = new List<KeyValuePair<string, string>>();
            // Example: "Kod=StokKodu; Ad=StokAdi" gives headers Kod and Ad with paths StokKodu and
            // StokAdi after trimming.
            if (!string.IsNullOrWhiteSpace(RehberKolonlari))
            {
                foreach (var parca in RehberKolonlari.Split(';'))
                {
                    // Empty pieces, such as the one after a trailing ";", are skipped.
                    if (string.IsNullOrWhiteSpace(parca)) continue;
                    var esitParcalari = parca.Split('=');
                    // "Ad=" splits into two parts with an empty path, which RehberWindow shows by
                    // ToString; an entry with no "=" or with more than one, like "StokAdi" or
                    // "A=B=C", becomes a column whose header and path are both the whole trimmed
                    // entry.
                    if (esitParcalari.Length == 2)
                        kolonlar.Add(new KeyValuePair<string, string>(esitParcalari[0].Trim(),
                                                                      esitParcalari[1].Trim()));
                    else
                        kolonlar.Add(new KeyValuePair<string, string>(parca.Trim(), parca.Trim()));
                }
            }

            // With nothing parsed, one column uses Baslik (or "Kayıt") as its header and
            // DisplayMemberPath as its path.
            if (kolonlar.Count == 0)
                kolonlar.Add(new KeyValuePair<string, string>(string.IsNullOrWhiteSpace(Baslik) ? "Kayıt" : Baslik, DisplayMemberPath));

            return kolonlar;
        }
    }
}
