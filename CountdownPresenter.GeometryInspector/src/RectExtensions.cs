/*
 * Extension helpers that decide whether a WPF Rect is a workable screen region and measure its
 * area.
 */
using System.Windows;

namespace CountdownPresenter.GeometryInspector;

internal static class RectExtensions
{
    public static bool IsUsable(this Rect rect)
    {
        // A rect passes only if it is non-empty, strictly larger than 1x1, and has four finite
        // edges.
        return !rect.IsEmpty
            && rect.Width > 1
            && rect.Height > 1
            && double.IsFinite(rect.Left)
            && double.IsFinite(rect.Top)
            && double.IsFinite(rect.Right)
            && double.IsFinite(rect.Bottom);
    }

    public static double Area(this Rect rect)
    {
        // Rect.Empty stores negative-infinity width and height, so empty maps to 0.
        return rect.IsEmpty ? 0 : rect.Width * rect.Height;
    }
}
