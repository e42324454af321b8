/*
 * Keeps the person's choices in one JSON file in the data folder. Current loads the file on first
 * use, so App can point the data folder elsewhere before anything reads it; a missing or
 * unreadable file gives the defaults. Save writes every setting back. The account's session is
 * never kept here: Account has its own file for it.
 */
using System.IO;
using System.Text.Json;
using MelriTec.Engine;

namespace MelriTec;

/// <summary>The app's settings, saved in the data folder.</summary>
internal sealed class Settings
{
    /// <summary>
    /// Read-only properties, such as the number of caption lines the style works out from its
    /// size, are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions options = new() { WriteIndented = true, IgnoreReadOnlyProperties = true };

    private static readonly Lazy<Settings> current = new(Load);

    /// <summary>The settings, loaded from the data folder on first use.</summary>
    public static Settings Current => current.Value;

    private static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

    /// <summary>The person's name on the account and the email address it has, kept after signing out.</summary>
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>Whether first-run setup has been finished.</summary>
    public bool Onboarded { get; set; }

    /// <summary>The release the person chose to skip.</summary>
    public string SkippedUpdate { get; set; } = "";

    /// <summary>The small window's left, top, width and height, or null until it has been moved.</summary>
    public double[]? SmallWindowBounds { get; set; }

    /// <summary>The small window's text size.</summary>
    public double MonitorFontSize { get; set; } = 22;

    /// <summary>Whether the Ctrl+Alt shortcuts work while another app is in front.</summary>
    public bool GlobalShortcuts { get; set; } = true;

    public CaptionStyle Style { get; set; } = new();

    /// <summary>Whether frames go to the engine only while a face is in view.</summary>
    public bool RequireFace { get; set; } = true;

    public bool ShowOffensive { get; set; }

    /// <summary>The chosen camera; empty, or a camera no longer there, means the first one.</summary>
    public string WebcamID { get; set; } = "";

    /// <summary>The settings in the file, or the defaults when there is none or it can't be read.</summary>
    internal static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), options) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, options));
}
