// Stand-in for Mono.Android's Android.Graphics and Android.Graphics.Drawables: colours, sizes and bitmaps as plain values.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Android.Graphics
{
    /// <summary>
    /// Bitmaps here carry only a size and the undecoded file bytes: scaling and rotating change
    /// just the size, and compressing writes those bytes back unencoded.
    /// </summary>
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Green => new Color(unchecked((int)0xFF00FF00));

        public int ToArgb()
        {
            return argb;
        }

        public static implicit operator int(Color color)
        {
            return color.argb;
        }
    }

    public class Point : Java.Lang.Object
    {
        public int X;
        public int Y;

        public Point()
        {
        }

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode
        {
            public static readonly Mode SrcIn = new Mode();
        }
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1
    }

    public class Typeface : Java.Lang.Object
    {
    }

    public class Matrix : Java.Lang.Object
    {
        public float Rotation { get; private set; }

        public bool PostRotate(float degrees)
        {
            Rotation += degrees;
            return true;
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        public sealed class CompressFormat
        {
            public static readonly CompressFormat Jpeg = new CompressFormat();
        }

        public Bitmap(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Data { get; }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            return new Bitmap(dstWidth, dstHeight, src.Data);
        }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // Android applies the matrix to the pixels; here only its rotation counts, swapping
            // width and height on odd quarter turns (90 swaps, 45 doesn't), and the source bytes
            // are kept.
            return ((int)m.Rotation / 90) % 2 == 0 ? new Bitmap(width, height, source.Data) : new Bitmap(height, width, source.Data);
        }

        public async Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream)
        {
            await stream.WriteAsync(Data ?? new byte[0], 0, Data?.Length ?? 0);
            return true;
        }

        public void Recycle()
        {
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            var (width, height) = ReadSize(bytes);
            return width == 0 ? null : new Bitmap(width, height, bytes);
        }

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            var bytes = File.ReadAllBytes(pathName);
            var (width, height) = ReadSize(bytes);
            opts.OutWidth = width;
            opts.OutHeight = height;
            if (opts.InJustDecodeBounds || width == 0)
                return null;
            // Android rounds InSampleSize down to a power of two; here it divides as given, so
            // 1000 at 3 gives 333, not 500.
            return new Bitmap(Math.Max(1, width / opts.InSampleSize), Math.Max(1, height / opts.InSampleSize), bytes);
        }

        // Reads the pixel size from a PNG header or a JPEG frame header; (0, 0) when neither.
        static (int, int) ReadSize(byte[] b)
        {
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8)
                return (0, 0);
            int i = 2;
            while (i + 9 < b.Length && b[i] == 0xFF)
            {
                int marker = b[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
                i += 2 + ((b[i + 2] << 8) | b[i + 3]);
            }
            return (0, 0);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Drawable(int resourceId)
        {
            ResourceId = resourceId;
        }

        public int ResourceId { get; }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) : base(0)
        {
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) : base(0)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }
    }
}
