// Stand-in for OpenCvSharp4.Extensions' BitmapConverter, which no package registry here serves.
// ToMat copies a System.Drawing.Bitmap's pixels into a BGR 8-bit 3-channel Mat.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Mat ToMat(Bitmap src)
        {
            var mat = new Mat(src.Height, src.Width, MatType.CV_8UC3);
            var data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // 24bpp satırları bellekte zaten B, G, R sırasındadır
                var row = new byte[src.Width * 3];
                for (int y = 0; y < src.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, mat.Ptr(y), row.Length);
                }
            }
            finally
            {
                src.UnlockBits(data);
            }
            return mat;
        }
    }
}
