/*
 * Code-behind for a comment dialog owned by the host's main window and bound to a CommentDlgVM; OK
 * closes it with a true result.
 */
using System.Windows;
using System.Windows.Interop;

namespace IssuesPresentation.Controls
{
    /// <summary>
    /// Interaction logic for CommentDlg.xaml
    /// </summary>
    public partial class CommentDlg
    {
        public CommentDlg()
        {
            InitializeComponent();
            new WindowInteropHelper(this).Owner = IssuesProvider.IrsClient.MsgProvider.MainWindow;
        }

        public CommentDlgVM VM
        {
            get { return DataContext as CommentDlgVM; }
            // The getter gives null when DataContext holds another type.
            set { DataContext = value; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
