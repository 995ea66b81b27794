/*
 * Finds the slide area inside a host window by copying the window's pixels into a 32-bit bitmap
 * and scanning them for a large block that stands out from the background. TryMeasure checks the
 * host size, picks the capture mode and calls CapturePixels, then passes the pixel array to
 * FindSlide and rejects weak results, reporting each outcome in the capture string. FindSlide
 * works on row and column counts of differing pixels, narrowed by LongestRun, and scores the
 * rectangle it finds by the Brightness steps across its border. All GDI handles live only inside
 * CapturePixels, which frees them before it returns.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace CountdownPresenter.GeometryInspector;

/// <summary>
/// SlideBounds is relative to the host window's top-left, in physical pixels. EdgeConfidence is
/// the mean brightness step across the rectangle's edges (0–255), an edge score and not a
/// probability.
/// </summary>
internal sealed record VisualSlideMeasurement(Rect SlideBounds, string CaptureMode, double EdgeConfidence);

/// <summary>
/// Measures the active slide in Presenter View from the host window's own pixels when UI
/// Automation exposes no panes. The pixels stay in memory and are never written to disk.
/// </summary>
internal static class ScreenGeometryFallback
{
    /// <summary>
    /// A measurement whose EdgeScore falls below this mean brightness step is reported as
    /// weak-edges and dropped.
    /// </summary>
    private const int MinimumEdgeScore = 12;

    public static VisualSlideMeasurement? TryMeasure(
        long hostHandle,
        Rect hostBounds,
        bool fromScreen,
        out string capture)
    {
        // The 200 by 150 floor is checked before any capture, so tiny or unusable bounds never
        // reach GDI.
        if (!hostBounds.IsUsable() || hostBounds.Width < 200 || hostBounds.Height < 150)
        {
            capture = "skipped-host-too-small";
            return null;
        }
        // The rounded sizes set both the bitmap and the pixel array, so a 1280.4 by 720.6 host is
        // captured as 1280 by 721.
        int width = (int)Math.Round(hostBounds.Width);
        int height = (int)Math.Round(hostBounds.Height);
        // Only the foreground host is copied from the screen, where nothing covers it; otherwise
        // the window draws itself into memory.
        var mode = fromScreen ? "screen-copy" : "print-window";
        var pixels = CapturePixels(new IntPtr(hostHandle), hostBounds, width, height, fromScreen);
        if (pixels is null)
        {
            capture = mode + ";capture-failed";
            return null;
        }
        var slide = FindSlide(pixels, width, height);
        if (slide is not { } found)
        {
            capture = mode + ";no-slide-edges";
            return null;
        }
        if (found.EdgeScore < MinimumEdgeScore)
        {
            capture = $"{mode};weak-edges={found.EdgeScore:0.0}";
            return null;
        }
        // On success the capture string carries the rectangle and the score, for example
        // screen-copy;slide=[20,40,440x248];edge=217.0.
        capture = $"{mode};slide=[{found.Left},{found.Top},{found.Width}x{found.Height}];edge={found.EdgeScore:0.0}";
        return new VisualSlideMeasurement(new Rect(found.Left, found.Top, found.Width, found.Height), mode, found.EdgeScore);
    }

    /// <summary>
    /// Finds the largest block in the left 60% of the window that differs from the Presenter View
    /// background, which is the colour most common along the window's left edge. Pixels are
    /// 32-bit BGRA, top-down, row by row.
    /// </summary>
    internal static (int Left, int Top, int Width, int Height, double EdgeScore)? FindSlide(int[] pixels, int width, int height)
    {
        // Only the left 60% is scanned, so an 800-pixel-wide window gives columnEnd 480 and
        // anything at x 480 or beyond is ignored.
        int columnEnd = (int)(width * 0.6);
        // Columns 2 to 4 of every row are sampled. The mask keeps only the 24 colour bits, so
        // pixels that differ only in their alpha byte are not split into separate groups.
        // TryMeasure's width floor gives the host at least the 5 columns this needs.
        var background = Enumerable.Range(0, height)
            .SelectMany(y => new[] { pixels[y * width + 2], pixels[y * width + 3], pixels[y * width + 4] })
            .GroupBy(pixel => pixel & 0xFFFFFF)
            .OrderByDescending(group => group.Count())
            .First().Key;
        // Distance is the sum of the three channel differences, so white against 0x262626 gives 3
        // × 217 = 651, far above 40.
        bool Differs(int x, int y) => Distance(pixels[y * width + x], background) > 40;

        var rowCounts = new int[height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < columnEnd; x++)
                if (Differs(x, y)) rowCounts[y]++;
        int maxRow = rowCounts.Max();
        // The busiest row must have at least 20% of the scanned width differing, which is 96 of
        // 480 columns; otherwise there is no block to find.
        if (maxRow < columnEnd * 0.2) return null;
        // Rows that reach 60% of the busiest row's count form the band, and only the longest
        // unbroken run of them counts, which drops sparse rows such as a line of icons under the
        // slide. The busiest row always meets this threshold, so the run is never empty.
        var (top, bottom) = LongestRun(rowCounts, maxRow * 0.6);

        var columnCounts = new int[columnEnd];
        for (int x = 0; x < columnEnd; x++)
            for (int y = top; y <= bottom; y++)
                if (Differs(x, y)) columnCounts[x]++;
        // Columns are counted only inside that band and must differ in 60% of its rows. If no
        // column does, LongestRun returns (0, -1), which gives width 0 and is rejected by the size
        // check below.
        var (left, right) = LongestRun(columnCounts, (bottom - top + 1) * 0.6);
        int slideWidth = right - left + 1, slideHeight = bottom - top + 1;
        // A block smaller than 120 by 68 pixels is treated as no slide.
        if (slideWidth < 120 || slideHeight < 68) return null;

        // Brightness step between each edge pixel and the pixel two steps outside it.
        double step = 0;
        int samples = 0;
        void Edge(int x, int y, int outsideX, int outsideY)
        {
            // A sample whose outside pixel falls off the bitmap is skipped rather than clamped, so
            // a slide touching the window edge is scored only on its other sides.
            if (outsideX < 0 || outsideY < 0 || outsideX >= width || outsideY >= height) return;
            step += Math.Abs(Brightness(pixels[y * width + x]) - Brightness(pixels[outsideY * width + outsideX]));
            samples++;
        }
        for (int x = left; x <= right; x++) { Edge(x, top, x, top - 2); Edge(x, bottom, x, bottom + 2); }
        for (int y = top; y <= bottom; y++) { Edge(left, y, left - 2, y); Edge(right, y, right + 2, y); }
        // In the test image, white edges at brightness 255 against a background of 38 give a step
        // of 217 on every side, so EdgeScore is 217. With no samples the score is 0, which avoids
        // a division by zero.
        return (left, top, slideWidth, slideHeight, samples == 0 ? 0 : step / samples);
    }

    private static (int Start, int End) LongestRun(int[] counts, double threshold)
    {
        int bestStart = 0, bestLength = 0, start = -1;
        // The loop runs one index past the end so that a run reaching the last index is still
        // closed and compared. A later run must be strictly longer to replace the best, so on a
        // tie the first run is kept.
        for (int index = 0; index <= counts.Length; index++)
        {
            if (index < counts.Length && counts[index] >= threshold)
            {
                if (start < 0) start = index;
                continue;
            }
            if (start >= 0 && index - start > bestLength) (bestStart, bestLength) = (start, index - start);
            start = -1;
        }
        // The end is inclusive: counts 0,5,5,0 with threshold 5 give (1, 2), and with no run at
        // all the result is (0, -1).
        return (bestStart, bestStart + bestLength - 1);
    }

    private static int Distance(int first, int second) =>
        Math.Abs((first >> 16 & 0xFF) - (second >> 16 & 0xFF)) +
        Math.Abs((first >> 8 & 0xFF) - (second >> 8 & 0xFF)) +
        Math.Abs((first & 0xFF) - (second & 0xFF));

    /// <summary>
    /// Applies the standard luma weights to red, green and blue, read from bits 16, 8 and 0 of a
    /// BGRA pixel held as a little-endian int.
    /// </summary>
    private static double Brightness(int pixel) =>
        0.299 * (pixel >> 16 & 0xFF) + 0.587 * (pixel >> 8 & 0xFF) + 0.114 * (pixel & 0xFF);

    private static int[]? CapturePixels(IntPtr hwnd, Rect hostBounds, int width, int height, bool fromScreen)
    {
        // Both modes need the screen DC: it is the source for the screen copy and the template for
        // the compatible memory DC and bitmap.
        IntPtr screen = GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero) return null;
        IntPtr memory = CreateCompatibleDC(screen);
        IntPtr bitmap = CreateCompatibleBitmap(screen, width, height);
        IntPtr previous = SelectObject(memory, bitmap);
        try
        {
            // The screen copy reads from the host's top-left on screen, so it gets whatever is
            // drawn there; PrintWindow asks the window itself to render into the memory DC.
            bool copied = fromScreen
                ? BitBlt(memory, 0, 0, width, height, screen, (int)hostBounds.Left, (int)hostBounds.Top, SourceCopy | CaptureBlt)
                : PrintWindow(hwnd, memory, RenderFullContent);
            if (!copied) return null;
            // The bitmap has to be deselected from the memory DC before GetDIBits reads it. The
            // finally block selects the previous object again, which leaves the same state.
            SelectObject(memory, previous);
            var info = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                // A negative height asks for top-down rows.
                Height = -height,
                Planes = 1,
                BitCount = 32,
            };
            var pixels = new int[width * height];
            // GetDIBits returns the number of rows it copied; anything short of the full height
            // gives null rather than a partly filled array.
            return GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref info, 0) == height ? pixels : null;
        }
        finally
        {
            // Runs on every path, including the early null returns, so the bitmap, the memory DC
            // and the screen DC are released each time.
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private const uint SourceCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    private const uint RenderFullContent = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, int[] bits, ref BitmapInfoHeader info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);
}
