/*
 * What each engine display state looks like wherever it is shown: the main window's pill and
 * frame, and the small window's title and border. Each state has one colour, one Segoe MDL2 glyph,
 * a title and a subtitle; only the states in which captions are on and working make the frame
 * glow.
 */
using System.Windows.Media;

namespace MelriTec;

/// <summary>The colour, glyph and words for each <see cref="EngineDisplay"/> state.</summary>
internal static class EngineDisplayInfo
{
    public static Color Color(EngineDisplay display) => display switch
    {
        EngineDisplay.Warming or EngineDisplay.Reconnecting => System.Windows.Media.Color.FromRgb(0xFF, 0x9F, 0x0A),
        EngineDisplay.Ready => System.Windows.Media.Color.FromRgb(0x30, 0xD1, 0x58),
        EngineDisplay.Watching => System.Windows.Media.Color.FromRgb(0x40, 0x9C, 0xFF),
        EngineDisplay.Offline => System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B),
        _ => System.Windows.Media.Color.FromRgb(0xA8, 0xA8, 0xB0),
    };

    public static string Glyph(EngineDisplay display) => display switch
    {
        EngineDisplay.Warming => "\uE916",      // Stopwatch
        EngineDisplay.Ready => "\uE73E",        // CheckMark
        EngineDisplay.Watching => "\uE890",     // View
        EngineDisplay.Reconnecting => "\uE895", // Sync
        EngineDisplay.Offline => "\uE7BA",      // Warning
        _ => "\uE7F0",                          // ClosedCaption
    };

    public static string Title(EngineDisplay display) => display switch
    {
        EngineDisplay.Warming => "Starting captions",
        EngineDisplay.Ready => "Captions on",
        EngineDisplay.Watching => "Reading your signs",
        EngineDisplay.Reconnecting => "Reconnecting",
        EngineDisplay.Offline => "Captions stopped",
        _ => "Captions off",
    };

    public static string Subtitle(EngineDisplay display) => display switch
    {
        EngineDisplay.Warming => "Getting the engine ready…",
        EngineDisplay.Ready => "Sign when you're ready",
        EngineDisplay.Watching => "Your words appear below",
        EngineDisplay.Reconnecting => "The connection dropped",
        EngineDisplay.Offline => "Open the ready check",
        _ => "Press Start captions",
    };

    /// <summary>True while captions are on and working.</summary>
    public static bool Glows(EngineDisplay display) => display is EngineDisplay.Ready or EngineDisplay.Watching;
}
