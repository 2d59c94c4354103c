using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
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
            // Also gives the view model this window as owner and binds the grid to Items.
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
                return;
            }

            // Rows that pass validation can still have no path. The user must confirm these, and
            // No is the default.
            var unresolved = VM.Items.Any(i => string.IsNullOrEmpty(i.ResolvedPath));
            if (unresolved &&
                MessageBoxResult.No == MessageBox.Show(WDResources.DsResolve_UnresolvedDataShortcutsLeft_ContinueImport,
                    WDResources.DsResolve_ResolveDataShortcuts,
                                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No))
                return;



            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false. IsCancelImport marks
        /// an explicit Cancel.
        /// </summary>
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

    /// <summary>
    /// Holds all the rows. IsCancelImport separates an explicit Cancel from other ways of closing.
    /// </summary>
    public class DsResolveVm: PropertyObservable
    {
        #region internal objects

        public Window Wnd { get; set; }

        public ObservableCollection<DsResolveItemVm> Items { get; }

        public bool IsCancelImport { get; set; }
        #endregion






        #region wpf

        // command objects for button and context menu
        public ObservableCommand CreateAll { get; set; }

        #endregion

        #region backstores



        #endregion

        #region constructor
        public DsResolveVm()
        {
            CreateAll = new ObservableCommand(prm => true, ActCreateAll);

            // Set display objects
            Items = new ObservableCollection<DsResolveItemVm>();
            IsCancelImport = false;

        }

        #endregion

        #region methods
        private void ActCreateAll(object prm)
        {
            // execute set create all
            SetCreateAll();

        }

        public void SetCreateAll()
        {
            // called from buttons
            foreach (var item in Items)
            {
                // Setting each flag to true also revalidates that row silently.
                item.IsCreateNew = true;
            }
        }


        #endregion

    }

}
