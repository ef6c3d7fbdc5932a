/*
 * Builds a preview image for a file on a thread-pool thread and hands the resulting temp file path
 * to the main flyout. On Windows version 6 and later it takes a shell thumbnail: extra large for
 * common image extensions, large for everything else. Older systems load image files directly or
 * fall back to the file's associated icon. Both paths scale the picture to fit within 512 pixels.
 * Then they write a JPEG at quality 35 for .jpg and .jpeg sources, or a PNG for everything else,
 * into a uniquely named file in the temp folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.WindowsAPICodePack.Shell;

namespace Lantetia.Helpers
{
	class ThumbnailHelper
	{
		public static void RequestThumbnail(string path)
		{
			// This runs off the caller's thread, and any exception is only logged, so the flyout
			// is not notified on failure. A null result from a non-file URI is still passed on.
			ThreadPool.QueueUserWorkItem(data => {
										                 try
										                 {
										                 	var thumbnailPath = GenerateThumbnail(path);
										                 	Program.MainFlyout.ThumbnailReady(thumbnailPath, path);
										                 }
										                 catch
										                 {
															LogHelper.Error("thumbnail failed");
										                 }
			});
		}
		private static string GenerateThumbnail(string path)
		{
			LogHelper.Debug("Generating Thumbnail.");

			if (Environment.OSVersion.Version.Major < 6)
			{
				return GenerateThumbnailLegacy(path);
			}

			Uri uri;
			// Local paths such as C:\a.txt parse as file URIs and continue, and http or other
			// schemes return null. Strings that are not absolute URIs fall through to the shell
			// lookup.
			if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.Scheme != "file")
			{
				return null;
			}

			var shell = ShellFile.FromFilePath(path);
			Bitmap bitmap;
			// Image types use the extra large shell thumbnail, others the large one. Extension
			// checks ignore case.
			var lowerPath = path.ToLowerInvariant();
			if (lowerPath.EndsWith(".jpeg") || lowerPath.EndsWith(".jpg") || lowerPath.EndsWith(".png") || lowerPath.EndsWith(".gif") || lowerPath.EndsWith(".bmp"))
			{
				bitmap = shell.Thumbnail.ExtraLargeBitmap;
			}
			else
			{
				bitmap = shell.Thumbnail.LargeBitmap;
			}
			shell.Dispose();

			// max size is 512px
			if (bitmap.Width > 512 || bitmap.Height > 512)
			{
				var size = new Size();
				// The longer side becomes 512 and the aspect ratio is kept, so 2048x1024 becomes
				// 512x256. The 512L product avoids int overflow, and the division truncates.
				if (bitmap.Width > bitmap.Height)
				{
					size.Width = 512;
					size.Height = (int)(bitmap.Height * 512L / bitmap.Width);
				}
				else
				{
					size.Height = 512;
					size.Width = (int)(bitmap.Width * 512L / bitmap.Height);
				}
				
				var resized = new Bitmap(bitmap, size);
				bitmap.Dispose();
				bitmap = resized;
			}
			
			if (lowerPath.EndsWith(".jpg") || lowerPath.EndsWith(".jpeg"))
			{
				var filename = GetTempFile("jpg");
				var codec = GetEncoder(ImageFormat.Jpeg);
				var encoderParameters = new EncoderParameters(1);
				encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 35L);
				bitmap.Save(filename, codec, encoderParameters);
				bitmap.Dispose();
				return filename;
			}
			else
			{
				var filename = GetTempFile("png");
				bitmap.Save(filename, ImageFormat.Png);
				bitmap.Dispose();
				return filename;
			}
		}
		private static string GenerateThumbnailLegacy(string path)
		{
			LogHelper.Warn("legacy thumbnail generator");

			Uri uri;
			if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.Scheme != "file")
			{
				return null;
			}

			string filename;

			var lowerPath = path.ToLowerInvariant();
			if (lowerPath.EndsWith(".jpeg") || lowerPath.EndsWith(".jpg") || lowerPath.EndsWith(".png") || lowerPath.EndsWith(".gif") || lowerPath.EndsWith(".bmp"))
			{
				try
				{
					var image = Image.FromFile(path);

					// max size is 512px
					if (image.Width > 512 || image.Height > 512)
					{
						var size = new Size();
						if (image.Width > image.Height)
						{
							size.Width = 512;
							size.Height = (int)(image.Height * 512L / image.Width);
						}
						else
						{
							size.Height = 512;
							size.Width = (int)(image.Width * 512L / image.Height);
						}

						var resized = new Bitmap(image, size);
						image.Dispose();
						image = resized;
					}

					if (lowerPath.EndsWith(".jpg") || lowerPath.EndsWith(".jpeg"))
					{
						filename = GetTempFile("jpg");
						var codec = GetEncoder(ImageFormat.Jpeg);
						var encoderParameters = new EncoderParameters(1);
						encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 35L);
						image.Save(filename, codec, encoderParameters);
						image.Dispose();
						return filename;
					}

					filename = GetTempFile("png");
					image.Save(filename, ImageFormat.Png);
					image.Dispose();
					return filename;
				}
				catch
				{
					// A failure here is not fatal: control falls through to the associated icon
					// below.
					LogHelper.Error("image specific thumbnail failed");
				}
			}

			// generic icon
			var icon = Icon.ExtractAssociatedIcon(path);
			if (icon != null)
			{
				// work-around for black background bug
				var bitmap = new Bitmap(icon.Width, icon.Height, PixelFormat.Format32bppArgb);
				var graphics = Graphics.FromImage(bitmap);
				graphics.Clear(Color.Transparent);
				graphics.DrawIcon(icon, 0, 0);
				graphics.Dispose();
				icon.Dispose();

				filename = GetTempFile("png");
				bitmap.Save(filename, ImageFormat.Png);
				bitmap.Dispose();
				return filename;
			}

			return null;
		}
		private static string GetTempFile(string extension)
		{
			// The dot is stripped from the random name, so a name like abcd1234.xyz gives
			// lantetia-abcd1234xyz.png. Files are not deleted here.
			return Path.Combine(Path.GetTempPath(), "lantetia-" + Path.GetRandomFileName().Replace(".", "") + "." + extension);
		}
		private static ImageCodecInfo GetEncoder(ImageFormat format)
		{
			var codecs = ImageCodecInfo.GetImageDecoders();
			// Codecs are matched on the format GUID, and null is returned when none matches.
			return codecs.FirstOrDefault(codec => codec.FormatID == format.Guid);
		}
	}
}
