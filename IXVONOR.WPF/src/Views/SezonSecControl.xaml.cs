/*
 * Reusable season picker: the host binds a season collection, the selected season and an optional
 * command. The click handler opens SezonSecimWindow as a modal over the containing window. On a
 * confirmed choice the command receives it if it can execute; otherwise the choice is written
 * straight into SeciliSezon and flows back through the binding.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class SezonSecControl : UserControl
    {
        /// <summary>
        /// Source list handed to the selection window; while it is null the picker button does
        /// nothing.
        /// </summary>
        public static readonly DependencyProperty SezonlarProperty =
            DependencyProperty.Register(
                nameof(Sezonlar),
                typeof(IEnumerable),
                typeof(SezonSecControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Two-way by default, so the direct assignment in SezonSec_Click updates the bound
        /// view-model property without Mode=TwoWay in XAML.
        /// </summary>
        public static readonly DependencyProperty SeciliSezonProperty =
            DependencyProperty.Register(
                nameof(SeciliSezon),
                typeof(SezonDisplayItem),
                typeof(SezonSecControl),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Optional; when bound and executable it takes over handling the chosen season, and
        /// SeciliSezon is then not assigned here.
        /// </summary>
        public static readonly DependencyProperty SezonSecCommandProperty =
            DependencyProperty.Register(
                nameof(SezonSecCommand),
                typeof(ICommand),
                typeof(SezonSecControl),
                new PropertyMetadata(null));

        public SezonSecControl()
        {
            InitializeComponent();
        }

        public IEnumerable Sezonlar
        {
            get { return (IEnumerable)GetValue(SezonlarProperty); }
            set { SetValue(SezonlarProperty, value); }
        }

        public SezonDisplayItem SeciliSezon
        {
            get { return (SezonDisplayItem)GetValue(SeciliSezonProperty); }
            set { SetValue(SeciliSezonProperty, value); }
        }

        public ICommand SezonSecCommand
        {
            get { return (ICommand)GetValue(SezonSecCommandProperty); }
            set { SetValue(SezonSecCommandProperty, value); }
        }

        private void SezonSec_Click(object sender, RoutedEventArgs e)
        {
            if (Sezonlar == null)
                return;

            var win = new SezonSecimWindow(Sezonlar, SeciliSezon)
            {
                Owner = Window.GetWindow(this)
            };

            bool? result = win.ShowDialog();

            // Cancelling, closing the window or ending with no selection leaves both the command
            // and SeciliSezon untouched.
            if (result == true && win.SecilenSezon != null)
            {
                if (SezonSecCommand != null && SezonSecCommand.CanExecute(win.SecilenSezon))
                {
                    SezonSecCommand.Execute(win.SecilenSezon);
                }
                else
                {
                    // Fallback used when no command is bound or CanExecute returns false for the
                    // chosen season.
                    SeciliSezon = win.SecilenSezon;
                }
            }
        }
    }
}
