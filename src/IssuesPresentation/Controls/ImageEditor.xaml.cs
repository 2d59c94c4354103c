using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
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
        /// Shows the image for the user to draw markup over it; returns the image with the markup as PNG bytes on OK,
        /// null on Cancel (Cancelled set) or when it cannot be encoded
        /// </summary>
        public static byte[] EditImage(BitmapSource image)
        {
            Cancelled = false;
            var dlg = new ImageEditor();
            new WindowInteropHelper(dlg).Owner = MsgProvider.MainWindow;
            dlg.image.Source = image;
            dlg.markup.Width = image.PixelWidth;
            dlg.markup.Height = image.PixelHeight;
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
                    encoder.Frames.Add(BitmapFrame.Create(dlg.RenderMarkup(image.PixelWidth, image.PixelHeight)));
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

        /// <summary>
        /// The image with the markup drawn over it, at the image's size
        /// </summary>
        private BitmapSource RenderMarkup(int width, int height)
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(new VisualBrush(markup), null, new Rect(0, 0, width, height));
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return bitmap;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
