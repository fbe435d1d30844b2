// Stand-in for Android.Graphics (Mono.Android): bitmaps, matrix, NV21 camera frames, colours and typefaces,
// doing the image work on System.Drawing; plus the JPEG -> NV21 conversion that gives the camera its frames.
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gdi = System.Drawing;

namespace Android.Graphics
{
	public class Bitmap : Java.Lang.Object
	{
		public enum CompressFormat { Jpeg, Png }

		internal readonly Gdi.Bitmap Image;
		internal Bitmap(Gdi.Bitmap image) { Image = image; }
		public int Width => Image.Width;
		public int Height => Image.Height;

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			if (format == CompressFormat.Png)
				Image.Save(stream, ImageFormat.Png);
			else
			{
				var p = new EncoderParameters(1);
				p.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
				Image.Save(stream, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), p);
			}
			return true;
		}

		// The part (x, y, width, height) of source drawn through m, moved to start at 0, 0.
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			var t = m.M.Clone();
			var c = new[] { new Gdi.PointF(0, 0), new Gdi.PointF(width, 0), new Gdi.PointF(0, height), new Gdi.PointF(width, height) };
			t.TransformPoints(c);
			float left = c.Min(p => p.X), top = c.Min(p => p.Y);
			var image = new Gdi.Bitmap((int)Math.Round(c.Max(p => p.X) - left), (int)Math.Round(c.Max(p => p.Y) - top));
			t.Translate(-left, -top, MatrixOrder.Append);
			using (var g = Gdi.Graphics.FromImage(image))
			using (var a = new ImageAttributes())
			{
				a.SetWrapMode(WrapMode.TileFlipXY);
				g.Transform = t;
				g.InterpolationMode = filter ? InterpolationMode.Bilinear : InterpolationMode.NearestNeighbor;
				g.PixelOffsetMode = PixelOffsetMode.Half;
				g.DrawImage(source.Image, new Gdi.Rectangle(0, 0, width, height), x, y, width, height, Gdi.GraphicsUnit.Pixel, a);
			}
			return new Bitmap(image);
		}
	}

	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds;
			public int InSampleSize, OutWidth, OutHeight;
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, new Options());

		// null when the bytes are no image; bounds only, or scaled down by InSampleSize (rounded down to a power of 2).
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
		{
			Gdi.Image image;
			try { image = Gdi.Image.FromStream(new MemoryStream(data, offset, length)); }
			catch { return null; }
			using (image)
			{
				int n = 1;
				while (n * 2 <= opts.InSampleSize)
					n *= 2;
				opts.OutWidth = image.Width;
				opts.OutHeight = image.Height;
				if (opts.InJustDecodeBounds)
					return null;
				opts.OutWidth = Math.Max(image.Width / n, 1);
				opts.OutHeight = Math.Max(image.Height / n, 1);
				return new Bitmap(n == 1 ? new Gdi.Bitmap(image) : new Gdi.Bitmap(image, opts.OutWidth, opts.OutHeight));
			}
		}
	}

	public class Matrix : Java.Lang.Object
	{
		internal readonly System.Drawing.Drawing2D.Matrix M = new System.Drawing.Drawing2D.Matrix();
		public void SetRotate(float degrees) { M.Reset(); M.Rotate(degrees); }
	}

	public class Rect : Java.Lang.Object
	{
		public int Left, Top, Right, Bottom;
		public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
	}

	public enum ImageFormatType { Nv21 = 17 }

	public class YuvImage : Java.Lang.Object
	{
		readonly byte[] yuv;
		readonly int height, ys, cs;

		public YuvImage(byte[] yuv, ImageFormatType format, int width, int height, int[] strides)
		{
			this.yuv = yuv;
			this.height = height;
			ys = strides?[0] ?? width;
			cs = strides?[1] ?? width;
		}

		// NV21: the Y rows, then V/U pairs for each 2x2 block; JFIF YCbCr as Android hands it to libjpeg.
		public bool CompressToJpeg(Rect r, int quality, Stream stream)
		{
			int w = r.Right - r.Left, h = r.Bottom - r.Top;
			var image = new Gdi.Bitmap(w, h, PixelFormat.Format24bppRgb);
			var d = image.LockBits(new Gdi.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			var bgr = new byte[d.Stride * h];
			for (int j = 0; j < h; j++)
				for (int i = 0; i < w; i++)
				{
					int x = r.Left + i, y = r.Top + j, k = ys * height + y / 2 * cs + x / 2 * 2, o = j * d.Stride + i * 3;
					double Y = yuv[y * ys + x], V = yuv[k] - 128, U = yuv[k + 1] - 128;
					bgr[o] = Host.Imaging.Yuv.Byte(Y + 1.772 * U);
					bgr[o + 1] = Host.Imaging.Yuv.Byte(Y - 0.344136 * U - 0.714136 * V);
					bgr[o + 2] = Host.Imaging.Yuv.Byte(Y + 1.402 * V);
				}
			Marshal.Copy(bgr, 0, d.Scan0, bgr.Length);
			image.UnlockBits(d);
			return new Bitmap(image).Compress(Bitmap.CompressFormat.Jpeg, quality, stream);
		}
	}

	public struct Color
	{
		readonly int argb;
		public Color(int argb) { this.argb = argb; }
		public Color(int r, int g, int b) : this(unchecked((int)0xFF000000) | r << 16 | g << 8 | b) { }
		public int ToArgb() => argb;
		public static implicit operator int(Color c) => c.argb;
	}

	public class PorterDuff : Java.Lang.Object
	{
		public enum Mode { Multiply }
	}

	public class Typeface : Java.Lang.Object
	{
		public static readonly Typeface Default = new Typeface(), DefaultBold = new Typeface { IsBold = true };
		public bool IsBold { get; private set; }
	}
}

namespace Host.Imaging
{
	public static class Yuv
	{
		internal static byte Byte(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round(v)));

		// The camera's NV21 frame for a JPEG (cut to even width and height).
		public static byte[] FromJpeg(byte[] jpeg, out int width, out int height)
		{
			using (var image = new Gdi.Bitmap(new MemoryStream(jpeg)))
			{
				width = image.Width & ~1;
				height = image.Height & ~1;
				var d = image.LockBits(new Gdi.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
				var bgr = new byte[d.Stride * height];
				Marshal.Copy(d.Scan0, bgr, 0, bgr.Length);
				image.UnlockBits(d);
				var yuv = new byte[width * height * 3 / 2];
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
					{
						int o = y * d.Stride + x * 3;
						yuv[y * width + x] = Byte(0.299 * bgr[o + 2] + 0.587 * bgr[o + 1] + 0.114 * bgr[o]);
						if (x % 2 == 0 && y % 2 == 0)
						{
							double r = 0, g = 0, b = 0;
							foreach (int p in new[] { o, o + 3, o + d.Stride, o + d.Stride + 3 })
							{
								b += bgr[p] / 4.0;
								g += bgr[p + 1] / 4.0;
								r += bgr[p + 2] / 4.0;
							}
							int k = width * height + y / 2 * width + x;
							yuv[k] = Byte(0.5 * r - 0.418688 * g - 0.081312 * b + 128);
							yuv[k + 1] = Byte(-0.168736 * r - 0.331264 * g + 0.5 * b + 128);
						}
					}
				return yuv;
			}
		}
	}
}
