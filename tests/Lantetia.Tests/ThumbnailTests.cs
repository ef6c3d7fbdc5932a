/*
 * Checks thumbnails: through the bridge's thumbnail() the running app writes one and fires a
 * script event whose JSON data holds the source url and the thumbnail path. ThumbnailHelper's
 * private methods are also called directly for size, format and URL cases, on blank images that
 * Image saves into the profile.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lantetia.Helpers;
using Xunit;
using static Lantetia.Tests.RunningApp;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class ThumbnailTests
    {
        private static string Image(string name, int width, int height, ImageFormat format)
        {
            var path = Path.Combine(Profile, name);
            new Bitmap(width, height).Save(path, format);
            return path;
        }

        // J10
        [Fact]
        public void ThumbnailIsWrittenAndHandedToThePage()
        {
            var path = Image("wide.png", 1000, 500, ImageFormat.Png);
            // Events are counted first so that the wait sees a new one, and the last evt.data
            // match belongs to this call.
            var before = Regex.Matches(Scripts, "lantetiathumbnail").Count;
            Program.JavaScriptBridge.thumbnail(path);
            Wait(() => Regex.Matches(Scripts, "lantetiathumbnail").Count > before);
            var data = Regex.Matches(Scripts, "evt.data = (.*);").Cast<Match>().Last().Groups[1].Value;
            var thumbnail = Regex.Match(data, "\"thumbnail\":\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains("\"url\":\"" + path + "\"", data);
            using (var image = System.Drawing.Image.FromFile(thumbnail))
            {
                // 1000×500 becomes 256×128, keeping 2:1, and a PNG stays PNG.
                Assert.Equal(new Size(256, 128), image.Size);
                Assert.Equal(ImageFormat.Png, image.RawFormat);
            }
        }

        [Fact]
        public void ThumbnailsKeepTheirAspectWithin512PxAsJpegOrPngAndNoneForAUrl()
        {
            var tall = (string) Call(typeof(ThumbnailHelper), "GenerateThumbnailLegacy", Image("tall.jpg", 600, 1200, ImageFormat.Jpeg));
            Assert.EndsWith(".jpg", tall);
            using (var image = System.Drawing.Image.FromFile(tall))
            {
                // 600×1200 becomes 256×512, keeping 1:2, and a JPEG stays JPEG.
                Assert.Equal(new Size(256, 512), image.Size);
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            }

            var text = Path.Combine(Profile, "notes.txt");
            File.WriteAllText(text, "notes");
            // A non-image file still gets a .png thumbnail, while a URL gets none.
            Assert.EndsWith(".png", (string) Call(typeof(ThumbnailHelper), "GenerateThumbnail", text));
            Assert.Null(Call(typeof(ThumbnailHelper), "GenerateThumbnail", "https://site.example/photo.png"));
        }
    }
}
