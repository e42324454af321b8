/*
 * Composes each output frame in one reused BGRA buffer: a solid background, the camera image
 * scaled into the video area, and a prerendered caption strip copied into the plate. Video is
 * cropped around the source centre to the area's 16:9 aspect, then resampled bilinearly with 8-bit
 * fixed-point weights from per-column and per-row tables that persist between calls.
 */
namespace MelriTec.Engine;

/// <summary>
/// The caption stream's canvas: BGRA top-down, 1920x1080, with the video on top
/// and the caption bar below it.
/// </summary>
public sealed class FrameComposer
{
    /// <summary>
    /// Stride is bytes per row, 1920 * 4 = 7680.
    /// </summary>
    public const int Width = Layout.FrameWidth, Height = Layout.FrameHeight, Stride = Width * 4;

    /// <summary>The frame, BGRA top-down.</summary>
    public byte[] Canvas { get; } = new byte[Width * Height * 4];

    /// <summary>Fill the frame with a solid colour (B,G,R order; alpha forced 255).</summary>
    public void FillBackground(byte r, byte g, byte b)
    {
        var px = new byte[] { b, g, r, 255 };
        // Covers every pixel, video and plate included, so those areas must be drawn after this.
        for (int i = 0; i < Canvas.Length; i += 4)
            Buffer.BlockCopy(px, 0, Canvas, i, 4);
    }

    /// <summary>
    /// Draw the camera image, resampled bilinearly and centre-cropped to Layout.Video.
    /// The maps are rebuilt only when the crop changes; passing null clears the rect
    /// to black.
    /// </summary>
    public void DrawVideo(byte[]? src, int sw, int sh, int sstride)
    {
        var r = Layout.Video;
        if (src == null)
        {
            // Rows are zeroed and then given alpha 255, leaving opaque black.
            for (int y = 0; y < r.Height; y++)
            {
                int dst = (r.Y + y) * Stride + r.X * 4;
                Array.Clear(Canvas, dst, r.Width * 4);
                for (int x = 0; x < r.Width; x++)
                    Canvas[dst + x * 4 + 3] = 255;
            }
            return;
        }

        // Centre-cropped source size with the rect's aspect, so nothing squashes.
        double aspect = (double)r.Width / r.Height;
        int cw = sw, ch = sh, cx = 0, cy = 0;
        // A 1440x1080 source is narrower than 16:9, so ch = 810 and cy = 135; a 2560x1080 source
        // is wider, so cw = 1920 and cx = 320.
        if (sw / (double)sh > aspect) { cw = (int)(sh * aspect); cx = (sw - cw) / 2; }
        else { ch = (int)(sw / aspect); cy = (sh - ch) / 2; }

        BuildMaps(cw, ch, cx, cy);
        // Each row writes only its own canvas row and reads the shared maps, so rows run in
        // parallel.
        System.Threading.Tasks.Parallel.For(0, r.Height, y =>
        {
            int sy0 = ys[y]; int wY = yw[y];
            // The second row is clamped to the last source row so the bottom edge never reads past
            // the image.
            int rowA = sy0 * sstride, rowB = Math.Min(sy0 + 1, sh - 1) * sstride;
            int dst = (r.Y + y) * Stride + r.X * 4;
            for (int x = 0; x < r.Width; x++)
            {
                int ax = xs[x] * 4, bx = Math.Min(xs[x] + 1, sw - 1) * 4;
                int wX = xw[x];
                for (int c = 0; c < 3; c++)
                {
                    // The weights on each axis sum to 256, so shifting right by 16 divides by
                    // 65536; with wX = 128, wY = 0 and pixels 100 and 200, top is 38400 and the
                    // result is 150.
                    int top = src[rowA + ax + c] * (256 - wX) + src[rowA + bx + c] * wX;
                    int bot = src[rowB + ax + c] * (256 - wX) + src[rowB + bx + c] * wX;
                    Canvas[dst + c] = (byte)((top * (256 - wY) + bot * wY) >> 16);
                }
                Canvas[dst + 3] = 255;
                dst += 4;
            }
        });
    }

    // Per-pixel source coordinates and 8-bit fractions for one axis of the resize.
    private int[] xs = Array.Empty<int>(), ys = Array.Empty<int>();
    private ushort[] xw = Array.Empty<ushort>(), yw = Array.Empty<ushort>();
    private int mapKeyX, mapKeyY;

    private void BuildMaps(int cw, int ch, int cx, int cy)
    {
        var r = Layout.Video;
        // Packs the crop width and x offset into one key, so 1920 and 320 give 19200320, and
        // likewise for height; a matching key keeps the current maps.
        if (mapKeyX == cw * 10_000 + cx && mapKeyY == ch * 10_000 + cy) return;
        mapKeyX = cw * 10_000 + cx; mapKeyY = ch * 10_000 + cy;
        (xs, xw) = Map(r.Width, cw, cx);
        (ys, yw) = Map(r.Height, ch, cy);
    }

    private static (int[] idx, ushort[] frac) Map(int outSize, int inSize, int offset)
    {
        var idx = new int[outSize]; var frac = new ushort[outSize];
        double scale = (double)inSize / outSize;
        for (int i = 0; i < outSize; i++)
        {
            // Scale is in/out; 1920 into 1200 gives 1.6, so output 1 samples 1.9, taking pixel 1
            // with fraction round(0.9 * 256) = 230.
            double s = Math.Max(0, (i + 0.5) * scale - 0.5);   // pixel centre, edges clamped
            // Clamped so that upscaling never points past the last input pixel.
            int p = Math.Min((int)s, inSize - 1);
            idx[i] = offset + p;
            frac[i] = (ushort)Math.Round((s - p) * 256);
        }
        return (idx, frac);
    }

    /// <summary>Blit a caption bar (top-down BGRA, the size of <see cref="Layout.Bar"/>) into the frame.</summary>
    public void DrawBar(byte[] bar)
    {
        // The bar array must hold at least 1200 * 255 * 4 bytes, and it is copied row by row
        // because its rows are narrower than the canvas stride.
        var b = Layout.Bar;
        for (int y = 0; y < b.Height; y++)
            Buffer.BlockCopy(bar, y * b.Width * 4,
                Canvas, (b.Y + y) * Stride + b.X * 4, b.Width * 4);
    }
}
