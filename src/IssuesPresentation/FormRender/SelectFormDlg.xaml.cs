/*
 * Code-behind for the form-selection dialog, owned by the host main window and bound to a
 * FormDefinitionsVm through DataContext.
 */
using System.Windows;
using System.Windows.Interop;

namespace IssuesPresentation.FormRender
{
    /// <summary>
    /// Interaction logic for SelectFormDlg.xaml
    /// </summary>
    public partial class SelectFormDlg
    {
        public SelectFormDlg()
        {
            InitializeComponent();
            new WindowInteropHelper(this).Owner = IssuesProvider.IrsClient.MsgProvider.MainWindow;
        }

        public FormDefinitionsVm FormDefinitionsVm
        {
            get { return DataContext as FormDefinitionsVm; }
            set { DataContext = value; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // OK only closes the dialog when a form is selected; with no view model or no
            // selection it stays open.
            if (FormDefinitionsVm?.SelectedFormDefinition != null)
                DialogResult = true;
        }
    }
}
