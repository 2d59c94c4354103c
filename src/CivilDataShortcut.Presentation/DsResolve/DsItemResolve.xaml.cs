/*
 * Backs the single-item edit dialog, whose VM is simply its DataContext. OK closes with a true
 * DialogResult only when a non-silent Validate passes, so a failure shows its error box and keeps
 * the dialog open.
 */
using System.Windows;


namespace CivilDataShortcut.Presentation.DsResolve
{
    /// <summary>
    /// Interaction logic for DsItemResolve.xaml
    /// </summary>
    public partial class DsItemResolve
    {

        public DsItemResolve()
        {
            InitializeComponent();
        }


        public DsResolveItemVm VM
        {
            get => DataContext as DsResolveItemVm;
            set
            {
                DataContext = value;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Call validate item
            if(!VM.Validate(false)) return;
                DialogResult = true;
                Close();
        }

    }

}
