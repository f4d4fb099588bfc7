/*
 * Validation confirmation dialog that exposes its DataContext to callers as a typed view model.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Validation Onay Dialog
    /// </summary>
    public partial class ValidationOnayWindow : Window
    {
        public ValidationOnayWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext is unset or another type.
        /// </summary>
        public ValidationOnayViewModel ViewModel => DataContext as ValidationOnayViewModel;
    }
}
