/*
 * Converts images and raw bytes to and from files, byte arrays and base64 data URLs for the HTML
 * form bridge. WPF BitmapSources are written as PNG files or turned into BMP data URLs,
 * System.Drawing images are serialised in their own format, and raw bytes get an image MIME type
 * only when their format matches SupportedImgExt, otherwise a generic octet-stream one.
 * Base64ToImage reverses the encoding but expects bare base64 without the "data:...;base64,"
 * prefix, which callers such as the photoDrop_zoom command strip off first.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using static IssuesProvider.IrsClient;
using IssuesPresentation.Controls;

namespace IssuesPresentation.FormRender
{
    public static class ImageHelper
    {
        /// <summary>
        /// {0} is replaced by the format, so "png" gives "data:image/png;base64,".
        /// </summary>
        private const string base64prefix = @"data:image/{0};base64,";
        private const string base64appprefix = @"data:application/octet-stream;base64,";

        /// <summary>
        /// Entries use file-dialog filter form, so lookups prepend "*." or "*" to an extension
        /// before matching.
        /// </summary>
        public static readonly String[] SupportedImgExt = new[] { "*.bmp", "*.gif", "*.jpeg", "*.jpg", "*.png", "*.tif", "*.tiff" };

        public static bool ToFile(this BitmapSource imgSource, string fileName)
        {
            // Any failure, whether a bad path, denied access or an encoding error, is turned into
            // a false result instead of an exception; FileMode.Create overwrites an existing file.
            try
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(imgSource));
                    encoder.Save(stream);
                    // Returning inside the using still disposes the stream, after Save has flushed
                    // the PNG data.
                    return true;
                }
            }
            catch
            {
                return false;
            }

        }

        public static String ToBase64(this BitmapSource imgSource)
        {
            using (var msOut = new MemoryStream())
            {
                // Always BMP-encoded, which is why the MIME type is fixed to "bmp".
                BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(imgSource));
                encoder.Save(msOut);
                byte[] imageBytes = msOut.ToArray();
                return String.Format(base64prefix, "bmp") + Convert.ToBase64String(imageBytes);
            }
        }
        public static String ToBase64(this Image img, String format)
        {
            // The bytes stay in the image's own RawFormat; format only sets the MIME text of the
            // prefix.
            byte[] bytes = img.ToBytes();
            return String.Format(base64prefix, format) + Convert.ToBase64String(bytes);
        }
        public static byte[] ToBytes(this Image img)
        {
            using (var msOut = new MemoryStream())
            {
                // Saving with RawFormat reproduces the format the image was loaded in rather than
                // converting it.
                img.Save(msOut, img.RawFormat);
                return msOut.ToArray();
            }
        }
        public static Image Base64ToImage(String base64)
        {
            // Throws FormatException if the input still carries a data URL prefix or is not valid
            // base64.
            byte[] bytes = Convert.FromBase64String(base64);
            // the image reads its stream for as long as it lives, so the stream stays open
            MemoryStream msIn = new MemoryStream(bytes, 0, bytes.Length);
            // The second argument turns on the image's embedded colour management.
            return Image.FromStream(msIn, true);
        }


        public static String ToBase64(this byte[] bytes, String format)
        {

            String prefix = String.Format(base64prefix, format);
            // The match is case-sensitive: "png" finds "*.png" and gets "data:image/png;base64,",
            // while "PNG" or "pdf" fall back to the octet-stream prefix.
            if (!SupportedImgExt.ToList().Contains("*." + format))
                prefix = ImageHelper.base64appprefix;
            return prefix + Convert.ToBase64String(bytes);
        }

        public static String ToBase64(this byte[] bytes)
        {
            // No format is known here, so the generic binary MIME type is always used.
            return ImageHelper.base64appprefix + Convert.ToBase64String(bytes);
        }
    }
}
