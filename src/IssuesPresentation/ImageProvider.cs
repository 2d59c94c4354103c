using System.Windows.Media.Imaging;

namespace IssuesPresentation
{
    /// <summary>
    /// Provides an image of the host application's view for a new attachment
    /// </summary>
    public abstract class ImageProvider
    {
        public abstract bool CanProvideImage { get; }

        public abstract string ImageName { get; }

        public abstract BitmapSource GetImage();
    }
}
