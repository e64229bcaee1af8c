using System;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Renderscripts;
using Google.Protobuf;

namespace iChat.Utils
{
	public static class ImageUtils
	{
		/// <summary>
		/// Blurs by scaling down by the radius and back up with filtering.
		/// </summary>
		public static Bitmap blurRenderScript(RenderScript render, Bitmap source, int radius)
		{
			var small = Bitmap.CreateScaledBitmap(source, Math.Max(1, source.Width / radius), Math.Max(1, source.Height / radius), true);
			return Bitmap.CreateScaledBitmap(small, source.Width, source.Height, true);
		}

		public static Point GetScreenSize(Context context)
		{
			var metrics = context.Resources.DisplayMetrics;
			return new Point(metrics.WidthPixels, metrics.HeightPixels);
		}

		public static (int Width, int Height) ReadBitmapDimensions(string path)
		{
			var options = new BitmapFactory.Options { InJustDecodeBounds = true };
			BitmapFactory.DecodeFile(path, options);
			return (options.OutWidth, options.OutHeight);
		}

		/// <summary>
		/// Decodes at the largest power-of-two reduction that still covers the requested size.
		/// </summary>
		public static Bitmap DecodeSampledBitmapFromPath(string path, int reqWidth, int reqHeight)
		{
			var size = ReadBitmapDimensions(path);
			int sample = 1;
			while (size.Width / (sample * 2) >= reqWidth && size.Height / (sample * 2) >= reqHeight)
				sample *= 2;
			return BitmapFactory.DecodeFile(path, new BitmapFactory.Options { InSampleSize = sample });
		}

		/// <summary>
		/// Turns the bitmap upright by the file's EXIF orientation (3, 6 and 8 are the 180, 90 and
		/// 270 degree turns); an upright image is returned as is.
		/// </summary>
		public static Bitmap ModifyOrientation(Bitmap bitmap, string path)
		{
			int degrees;
			switch (new ExifInterface(path).GetAttributeInt(ExifInterface.TagOrientation, 1))
			{
				case 3:
					degrees = 180;
					break;
				case 6:
					degrees = 90;
					break;
				case 8:
					degrees = 270;
					break;
				default:
					return bitmap;
			}
			var matrix = new Matrix();
			matrix.PostRotate(degrees);
			return Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
		}

		public static byte[] GetUnsafeBuffer(this ByteString data)
		{
			return data.ToByteArray();
		}

		public static Bitmap getResizedBitmap(Bitmap bitmap, int width, int height, bool filter)
		{
			return Bitmap.CreateScaledBitmap(bitmap, width, height, filter);
		}
	}
}
