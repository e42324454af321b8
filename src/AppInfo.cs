/*
 * Facts about this copy of the app that the rest of it reads: its version, the captions server it
 * talks to, the folder it keeps its data in, and the names of this PC and its Windows. The
 * environment variables BRIRENIX_SERVER and BRIRENIX_DATA_FOLDER point the server and the data
 * folder elsewhere; both are read on every use, so a change made before use takes effect.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelriTec;

/// <summary>The app's version, its server and data folder, and this PC.</summary>
internal static class AppInfo
{
    /// <summary>The assembly's version in three parts, for example "1.0.0".</summary>
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The captions server, always ending in a slash so that paths such as "api/app/login" are
    /// resolved below it.
    /// </summary>
    public static Uri Server =>
        new(Environment.GetEnvironmentVariable("BRIRENIX_SERVER") is { Length: > 0 } server
            ? server.TrimEnd('/') + "/"
            : "https://captions.example/");

    /// <summary>Where the settings, the account's session and the engine's log are kept; made
    /// when missing.</summary>
    public static string DataFolder
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable("BRIRENIX_DATA_FOLDER") is { Length: > 0 } set
                ? set
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriTec");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static string ComputerName => Environment.MachineName;

    /// <summary>
    /// For example "Windows 11 (build 22631)": Windows 11 still reports version 10.0, and tells
    /// itself apart by a build number from 22000 up.
    /// </summary>
    public static string WindowsVersion =>
        OperatingSystem.IsWindows()
            ? $"Windows {(Environment.OSVersion.Version.Build >= 22000 ? 11 : 10)} (build {Environment.OSVersion.Version.Build})"
            : RuntimeInformation.OSDescription;

    /// <summary>The user guide, a PDF on the captions server.</summary>
    public static Uri GuideUrl => new(Server, "guide/MelriTec-User-Guide.pdf");
}
