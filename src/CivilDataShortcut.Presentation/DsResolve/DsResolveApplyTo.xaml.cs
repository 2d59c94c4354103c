/*
 * Modal WPF window that lists rows in a grid so the user can choose which of them should take the
 * same change. Assigning VM sets both the binding context and the grid's rows, and OK closes the
 * window with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;

namespace CivilDataShortcut.Presentation.DsResolve {
    /// <summary>
    /// Interaction logic for DsResolveApplyTo.xaml
    /// </summary>
    public partial class DsResolveApplyTo : Window {

        public DsResolveApplyTo() {
            InitializeComponent();
        }

        public DsResolveApplyToVm VM {

            get {
                return DataContext as DsResolveApplyToVm;
            }

            set {
                DataContext = value;
                // The grid reads Items directly rather than through binding, so VM must be
                // assigned before the dialog is shown for rows to appear.
                dGrid.ItemsSource = value.Items;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

    }
}
