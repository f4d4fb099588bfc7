/*
 * Holds the display data for one action button (a title, icon, brush, command and group/order
 * numbers) and a selection flag that tells bound views when it changes. Only IsSelected raises
 * PropertyChanged, so changing any other property after binding does not update the view.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Data.Entity;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;
using IXVONOR.Services;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.ViewModels
{
    // ===================== İŞLEM BUTONU MODEL =====================
    public class IslemButonu : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Baslik { get; set; }
        public string Icon { get; set; }
        public Brush Renk { get; set; }
        public ICommand Command { get; set; }
        public string Grup { get; set; }
        public int GrupSira { get; set; }
        public int Sira { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises the event even when the value is unchanged, because no equality check is
                // made.
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
