using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using IssuesPresentation;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace IssuesResolution
{
    /// <summary>
    /// Captures the active drawing's view for an attachment, named after the drawing.
    /// </summary>
    internal class DrawingImageProvider : ImageProvider
    {
        private const uint Width = 1024;
        private const uint Height = 768;

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public override bool CanProvideImage => CoreApplication.DocumentManager.MdiActiveDocument != null;

        public override string ImageName => Path.GetFileNameWithoutExtension(CoreApplication.DocumentManager.MdiActiveDocument.Name) + ".png";

        public override BitmapSource GetImage()
        {
            using (var preview = CoreApplication.DocumentManager.MdiActiveDocument.CapturePreviewImage(Width, Height))
            {
                var hBitmap = preview.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
        }
    }
}
