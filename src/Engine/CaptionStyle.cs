/*
 * Holds immutable caption appearance settings and derives from them a WPF typeface and the number
 * of caption lines that fit the plate; colours are stored as 0-to-1 channels and converted to WPF
 * colours on demand.
 */
using System.Windows;
using System.Windows.Media;

namespace MelriTec.Engine;

/// <summary>
/// How the captions are drawn. Defaults: bold white text on black.
/// </summary>
public sealed record CaptionStyle
{
    public const string DefaultFamily = "Segoe UI";

    public string FontFamily { get; init; } = DefaultFamily;
    public double FontSize { get; init; } = 58;
    public bool Bold { get; init; } = true;

    public Rgb TextColor { get; init; } = new(1, 1, 1);
    public Rgb BackgroundColor { get; init; } = new(0, 0, 0);

    /// <summary>Whether pending words are drawn dimmed.</summary>
    public bool DimPending { get; init; } = true;

    public const double MinSize = 36, MaxSize = 96;

    /// <summary>
    /// Each line takes 1.3 times the font size, so the default 58 gives floor(255 / 75.4) = 3
    /// lines, 96 gives 2 and 36 gives 5, never fewer than 1.
    /// </summary>
    public int Lines => Math.Max(1, (int)Math.Floor(Layout.Bar.Height / (FontSize * 1.3)));

    /// <summary>
    /// A non-bold style uses Medium weight, not Normal.
    /// </summary>
    public Typeface Typeface() => new(new FontFamily(FontFamily), FontStyles.Normal,
        Bold ? FontWeights.Bold : FontWeights.Medium, FontStretches.Normal);

    /// <summary>Plain colour with channels from 0 to 1.</summary>
    public sealed record Rgb(double R, double G, double B)
    {
        public Color Color(double alpha = 1) =>
            System.Windows.Media.Color.FromArgb((byte)Math.Round(alpha * 255), To8(R), To8(G), To8(B));

        /// <summary>
        /// Alpha is dropped, and channel 128 becomes 0.50196, which Color rounds back to 128.
        /// </summary>
        public static Rgb From(System.Windows.Media.Color c) => new(c.R / 255.0, c.G / 255.0, c.B / 255.0);

        /// <summary>
        /// Channels are clamped first, so 1.2 maps to 255 and -0.1 to 0.
        /// </summary>
        private static byte To8(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
    }
}
