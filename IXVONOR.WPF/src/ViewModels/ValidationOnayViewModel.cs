/*
 * Backs a yes/no confirmation dialog that lists fields and shows whether each one has been
 * selected. The caller fills the list with Ekle and can ask TumuSeciliMi. After the window closes,
 * the caller reads DevamEt to learn which button was pressed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Threading.Tasks;


namespace IXVONOR.WPF.ViewModels
{
    public class ValidationOnayViewModel : BaseViewModel
    {
        private List<ValidationItem> _alanlar;
        public List<ValidationItem> Alanlar
        {
            get { return _alanlar; }
            set { _alanlar = value; OnPropertyChanged("Alanlar"); }
        }

        private bool _devamEt;
        public bool DevamEt
        {
            get { return _devamEt; }
            private set { _devamEt = value; OnPropertyChanged("DevamEt"); }
        }

        public ICommand EvetCommand { get; }
        public ICommand HayirCommand { get; }

        // View'ın kapanmasını tetikleyen aksiyon
        public Action CloseWindow { get; set; }

        public ValidationOnayViewModel()
        {
            Alanlar = new List<ValidationItem>();

            // DevamEt is set before CloseWindow is invoked, so the answer is already there once
            // the view closes. If no CloseWindow is assigned, the answer is still recorded.
            EvetCommand = new RelayCommand(() =>
            {
                DevamEt = true;
                CloseWindow?.Invoke(); // View’a kapan komutu
            });

            HayirCommand = new RelayCommand(() =>
            {
                DevamEt = false;
                CloseWindow?.Invoke(); // View’a kapan komutu
            });
        }

        /// <summary>
        /// A plain List sends no change notifications of its own, so a property change for Alanlar
        /// is raised after each addition.
        /// </summary>
        public void Ekle(string alanAdi, bool secili, string seciliDeger = "")
        {
            Alanlar.Add(new ValidationItem { AlanAdi = alanAdi, Secili = secili, SeciliDeger = seciliDeger });
            OnPropertyChanged("Alanlar");
        }
        /// <summary>
        /// TrueForAll returns true for an empty list, so a dialog with no fields counts as fully
        /// selected.
        /// </summary>
        public bool TumuSeciliMi()
        {
            return Alanlar.TrueForAll(a => a.Secili);
        }
      
        public override System.Threading.Tasks.Task LoadAsync()
        {
                        
            return Task.CompletedTask;
        }
    }
}
