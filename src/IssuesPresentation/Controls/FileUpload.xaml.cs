using System;
using System.Windows;
using System.Windows.Interop;

namespace IssuesPresentation.Controls
{
    /// <summary>
    /// Interaction logic for FileUpload.xaml
    /// </summary>
    public partial class FileUpload
    {
        public FileUpload()
        {
            InitializeComponent();
            new WindowInteropHelper(this).Owner = IssuesProvider.IrsClient.MsgProvider.MainWindow;
        }

        /// <summary>
        /// Raised by the Browse button
        /// </summary>
        public event Action OnBrowse;

        /// <summary>
        /// Raised by the Upload button; the dialog closes when it returns true
        /// </summary>
        public event Func<bool> OnFinish;

        public FileUploadVM VM
        {
            get { return DataContext as FileUploadVM; }
            set { DataContext = value; }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OnBrowse?.Invoke();
        }

        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            if (OnFinish == null || OnFinish())
                DialogResult = true;
        }
    }
}
