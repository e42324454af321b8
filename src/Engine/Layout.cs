/*
 * Fixes the geometry of the 1920x1080 frame: a 1200x675 video area centred across the width with
 * its left edge at 360, and a 255-pixel caption plate that starts at row 735, right where the
 * video ends.
 */
using System.Windows;

namespace MelriTec.Engine;

/// <summary>Shared layout constants.</summary>
public static class Layout
{
    public const int FrameWidth = 1920;
    public const int FrameHeight = 1080;

    public const double PaddingX = 20;

    /// <summary>The video area.</summary>
    public static readonly Int32Rect Video = new(360, 60, 1200, 675);

    /// <summary>The caption plate, just below the video.</summary>
    public static readonly Int32Rect Bar = new(360, 735, 1200, 255);
}
