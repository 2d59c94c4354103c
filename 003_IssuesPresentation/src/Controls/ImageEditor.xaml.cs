using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using IssuesProvider;
using static IssuesProvider.IrsClient;

namespace IssuesPresentation.Controls
{
    /// <summary>
    /// Interaction logic for ImageEditor.xaml
    /// </summary>
    public partial class ImageEditor
    {
        public ImageEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True when the user cancelled the last EditImage
        /// </summary>
        public static bool Cancelled { get; private set; }

        /// <summary>
        /// Shows the image; returns it as PNG bytes on OK, null on Cancel (Cancelled set) or when it cannot be encoded
        /// </summary>
        public static byte[] EditImage(BitmapSource image)
        {
            Cancelled = false;
            var dlg = new ImageEditor();
            new WindowInteropHelper(dlg).Owner = MsgProvider.MainWindow;
            dlg.image.Source = image;
            if (dlg.ShowDialog() != true)
            {
                Cancelled = true;
                return null;
            }
            try
            {
                using (var stream = new MemoryStream())
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    encoder.Save(stream);
                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                MsgProvider.LogMessage("Cannot encode the image", LogSeverity.Error, exp: ex);
                return null;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
