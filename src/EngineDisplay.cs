/*
 * The captions engine's display states, with fixed numeric values from zero to five.
 */
namespace MelriTec;

/// <summary>
/// Display state for the main window's pill and the small window.
/// </summary>
internal enum EngineDisplay
{
    Off = 0,
    Warming = 1,
    Ready = 2,
    Watching = 3,
    Reconnecting = 4,
    Offline = 5,
}
