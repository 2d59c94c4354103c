/*
 * Backs the list dialog that resolves several data shortcuts. Setting VM makes it the DataContext,
 * gives it this window and feeds its Items to the grid. OK validates every item, then asks before
 * finishing when any item still has no resolved path. Cancel marks the import as cancelled and
 * closes without setting a true DialogResult.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WDResources = CivilDataShortcut.Presentation.Properties.LocalizedStrings;

namespace CivilDataShortcut.Presentation.DsResolve
{
    /// <summary>
    /// Interaction logic for DsResolve.xaml
    /// </summary>
    public partial class DsResolve
    {
        public DsResolve()
        {
            InitializeComponent();
        }


        public DsResolveVm VM
        {
            get => DataContext as DsResolveVm;
            set
            {
                DataContext = value;
                value.Wnd = this;
                dGrid.ItemsSource = value.Items;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Call validate item

            // Validate the whole list before finish
            // but without silent message reporting, true to success
            if (VM.Items.Any(i => !i.ValidateAll(false)))
            {
                // Any stops at the first failing item, so at most one error box is shown per
                // click.
                return;
            }

            // An empty ResolvedPath in an item's active mode counts as unresolved. Answering No,
            // which is also the default button, keeps the dialog open for more edits.
            var unresolved = VM.Items.Any(i => string.IsNullOrEmpty(i.ResolvedPath));
            if (unresolved &&
                MessageBoxResult.No == MessageBox.Show(WDResources.DsResolve_UnresolvedDataShortcutsLeft_ContinueImport,
                    WDResources.DsResolve_ResolveDataShortcuts,
                                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No))
                return;



            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            VM.IsCancelImport = true;
            Close();
        }

        private void CreateAll_Click(object sender, RoutedEventArgs e)
        {
            VM.SetCreateAll();
        }
    }
}
