/*
 * Wraps a user and that user's AI permission record as one bindable row. Each permission property
 * reads and writes straight through to the permission record and raises PropertyChanged. The
 * constructor parses the table list once, from the record's bracketed text into an observable
 * collection. Edits to that collection stay local until GuncelleVeriErisimTablolari writes them
 * back as text.
 */
using IXVONOR.Core.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.ViewModels
{
    public class KullaniciAiYetkiItem : INotifyPropertyChanged
    {
        public IxvonorKullanici Kullanici { get; }
        public IxvonorAiKullaniciYetkisi Yetki { get; }

        public int KullaniciId => Kullanici.LogicalRef;
        public string KullaniciAdi => Kullanici.KullaniciAdi;
        public string AdiSoyadi => Kullanici.AdiSoyadi;

        public bool AiChatYetkisi
        {
            get => Yetki.AiChatYetkisi;
            set { Yetki.AiChatYetkisi = value; OnPropertyChanged(); }
        }
        public bool VoiceChatYetkisi
        {
            get => Yetki.VoiceChatYetkisi;
            set { Yetki.VoiceChatYetkisi = value; OnPropertyChanged(); }
        }
        public bool RaporOlusturmaYetkisi
        {
            get => Yetki.RaporOlusturmaYetkisi;
            set { Yetki.RaporOlusturmaYetkisi = value; OnPropertyChanged(); }
        }
        public bool LogoVeriSorgulama
        {
            get => Yetki.LogoVeriSorgulama;
            set { Yetki.LogoVeriSorgulama = value; OnPropertyChanged(); }
        }
        public int GunlukMesajLimiti
        {
            get => Yetki.GunlukMesajLimiti;
            set { Yetki.GunlukMesajLimiti = value; OnPropertyChanged(); }
        }
        public bool DevreDisi
        {
            get => Yetki.DevreDisi;
            set { Yetki.DevreDisi = value; OnPropertyChanged(); }
        }

        private ObservableCollection<string> _tabloListesi;
        /// <summary>
        /// Replacing the collection raises a change notification, but adding or removing items
        /// leaves Yetki unchanged until GuncelleVeriErisimTablolari runs.
        /// </summary>
        public ObservableCollection<string> TabloListesi
        {
            get => _tabloListesi;
            set { _tabloListesi = value; OnPropertyChanged(); }
        }

        public KullaniciAiYetkiItem(IxvonorKullanici k, IxvonorAiKullaniciYetkisi y)
        {
            Kullanici = k;
            Yetki = y;

            List<string> temp = new List<string>();
            try
            {
                string r = y.VeriErisimTablolari;
                // Only text wrapped in square brackets is parsed; null, empty or any other shape
                // leaves the list empty. For example, ["A", "B"] loses its brackets, splits on
                // commas, and each part is trimmed of spaces and then quotes, giving A and B.
                if (!string.IsNullOrEmpty(r) && r.StartsWith("[") && r.EndsWith("]"))
                {
                    temp = r.Substring(1, r.Length - 2)
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim().Trim('"'))
                        .ToList();
                }
            }
            catch { }
            TabloListesi = new ObservableCollection<string>(temp);
        }

        public void GuncelleVeriErisimTablolari()
        {
            // Builds the reverse form: each entry is quoted, entries are joined by commas, and the
            // result is bracketed, so A and B give ["A","B"] and an empty list gives [].
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < TabloListesi.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("\"" + TabloListesi[i] + "\"");
            }
            sb.Append("]");
            Yetki.VeriErisimTablolari = sb.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills p with the calling property's name, so each setter reports
        /// itself.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
