/*
 * Converts between BGRA and NV12 with integer BT.601 formulas, working on separate rows in
 * parallel. BgraToNv12 writes a tightly packed NV12 buffer whose chroma plane starts after width ×
 * height luma bytes, and each chroma pair is the average of a 2x2 pixel block. Nv12ToBitmap reads
 * a padded layout whose chroma plane starts after stride × paddedHeight bytes, with each chroma
 * pair shared by two columns and two rows.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EndpointPilot;

/// <summary>
/// Video color-space conversions using BT.601 in integer arithmetic. NV12, rather
/// than 4:2:0 planar YCbCr, presents Y first and interleaved chroma for encoders.
/// </summary>
internal static class VideoColor
{
    /// <summary>Converts BGRA pixels to limited-range BT.601 NV12.</summary>
    public static void BgraToNv12(byte[] bgra, int stride, byte[] nv12, int width, int height)
    {
        int uvOffset = width * height;
        // Each iteration owns one pair of rows and one chroma row, so parallel writes never
        // overlap; stride is in bytes, 4 per pixel.
        Parallel.For(0, height / 2, pair =>
        {
            int y0 = pair * 2;
            for (int x = 0; x < width; x += 2)
            {
                int red = 0, green = 0, blue = 0;
                for (int dy = 0; dy < 2; dy++)
                {
                    int row = y0 + dy;
                    int source = row * stride + x * 4;
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int offset = source + dx * 4;
                        int b = bgra[offset];
                        int g = bgra[offset + 1];
                        int r = bgra[offset + 2];
                        // White (255,255,255) gives (220×255 + 128) >> 8 = 219, plus 16 = 235, so
                        // luma never needs clamping.
                        nv12[row * width + x + dx] =
                            (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                        red += r; green += g; blue += b;
                    }
                }
                // Divides the 2x2 sums by 4; for any gray the chroma weights sum to zero, giving
                // 128.
                red >>= 2; green >>= 2; blue >>= 2;
                int uv = uvOffset + pair * width + x;
                nv12[uv] = Clamp(((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128);
                nv12[uv + 1] = Clamp(((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128);
            }
        });
    }

    /// <summary>Converts a padded NV12 visible frame to a BGRA image.</summary>
    public static Bitmap Nv12ToBitmap(byte[] nv12, int stride, int paddedHeight, Size size)
    {
        int width = size.Width, height = size.Height;
        // With stride 1920 and padded height 1088, chroma starts at byte 2,088,960.
        int uvOffset = stride * paddedHeight;
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(Point.Empty, size),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            IntPtr scan0 = data.Scan0;
            int destStride = data.Stride;
            Parallel.For(
                0, height,
                () => new byte[width * 4],
                (y, _, row) =>
                {
                    int yOffset = y * stride;
                    int uvRow = uvOffset + (y / 2) * stride;
                    int pixel = 0;
                    for (int x = 0; x < width; x++)
                    {
                        // Luma 235 gives c = 219 × 298 = 65,262, and with zero chroma (65,262 +
                        // 128) >> 8 = 255.
                        int c = Math.Max(0, nv12[yOffset + x] - 16) * 298;
                        // Clearing the low bit makes both pixels of a column pair read the same
                        // chroma pair.
                        int uv = uvRow + (x & ~1);
                        int cb = nv12[uv] - 128;
                        int cr = nv12[uv + 1] - 128;
                        row[pixel] = Clamp((c + 516 * cb + 128) >> 8);
                        row[pixel + 1] = Clamp((c - 100 * cb - 208 * cr + 128) >> 8);
                        row[pixel + 2] = Clamp((c + 409 * cr + 128) >> 8);
                        row[pixel + 3] = 255;
                        pixel += 4;
                    }
                    Marshal.Copy(row, 0, scan0 + y * destStride, width * 4);
                    return row;
                },
                _ => { });
        }
        catch
        {
            // Releases the locked bitmap before rethrowing, so a failed conversion returns no
            // half-built image.
            bitmap.UnlockBits(data);
            bitmap.Dispose();
            throw;
        }
        bitmap.UnlockBits(data);
        return bitmap;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
