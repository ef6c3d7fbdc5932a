// Stand-in for the Windows API Code Pack's Shell library: thumbnails of a file made with
// System.Drawing, an image scaled down keeping its aspect ratio, any other file its associated icon.
using System;
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile : IDisposable
    {
        private ShellFile(string path)
        {
            Thumbnail = new ShellThumbnail(path);
        }

        public static ShellFile FromFilePath(string path)
        {
            return new ShellFile(path);
        }

        public ShellThumbnail Thumbnail { get; private set; }

        public void Dispose()
        {
        }
    }

    public class ShellThumbnail
    {
        private readonly string _path;

        internal ShellThumbnail(string path)
        {
            _path = path;
        }

        public Bitmap ExtraLargeBitmap
        {
            get { return Fit(256); }
        }

        public Bitmap LargeBitmap
        {
            get { return Fit(96); }
        }

        private Bitmap Fit(int side)
        {
            Image image;
            try
            {
                image = Image.FromFile(_path);
            }
            catch (Exception)
            {
                return Icon.ExtractAssociatedIcon(_path).ToBitmap();
            }
            using (image)
            {
                var scale = Math.Min(1.0, Math.Min((double) side / image.Width, (double) side / image.Height));
                return new Bitmap(image, Math.Max(1, (int) (image.Width * scale)), Math.Max(1, (int) (image.Height * scale)));
            }
        }
    }
}
