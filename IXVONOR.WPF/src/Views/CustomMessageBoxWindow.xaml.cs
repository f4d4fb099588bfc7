/*
 * Modal three-way prompt whose buttons are bound to a CustomMessageBoxViewModel that receives this
 * window. Show blocks until the window closes and then returns Result.
 */
using System.Windows;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views;

public partial class CustomMessageBoxWindow : Window
{
    public enum MessageBoxResult
    {
        SaveAndClose,
        Discard,
        Cancel
    }

    /// <summary>
    /// If nothing sets Result before the window closes, Show returns SaveAndClose, the enum's zero
    /// value.
    /// </summary>
    public MessageBoxResult Result { get; internal set; }

    public CustomMessageBoxWindow(string title, string message)
    {
        InitializeComponent();
        DataContext = new CustomMessageBoxViewModel(title, message, this);
    }

    public static MessageBoxResult Show(string title, string message, Window owner)
    {
        var win = new CustomMessageBoxWindow(title, message) { Owner = owner };
        win.ShowDialog();
        return win.Result;
    }
}
