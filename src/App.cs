/*
 * Starts the app as the only copy, using a named mutex keyed to a hash of the executable's path.
 * With the guide-shots arguments it points the data folder into the given directory, builds the
 * model and window, runs the screenshots on the dispatcher and exits. Otherwise it shows the main
 * window and then launches the model. When Windows ends the session it stops the captions engine
 * and disposes the camera.
 */
namespace MelriTec;

/// <summary>The captions app.</summary>
public partial class App : System.Windows.Application {
    /// <summary>
    /// Kept in a static field so the mutex stays held for as long as the process runs.
    /// </summary>
    private static System.Threading.Mutex? oneCopy;

    /// <summary>The app's state, made in startup and given to the window.</summary>
    internal static AppModel Model { get; private set; } = null!;

    /// <summary>Lets only one copy run. With --guide-shots and a folder it
    /// takes the guide's screenshots into that folder and exits; otherwise
    /// it shows the main window and launches the app.</summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e) {
        base.OnStartup(e);
        if (!OneCopy()) { Shutdown(); return; }
        // Closing the window doesn't end the app; only an explicit Shutdown does.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        // Matches exactly two arguments, so extra arguments fall through to a normal start.
        if (e.Args is [ "--guide-shots", var dir ]) {
            // Set before the model is made, so the screenshots read and write under a "data"
            // folder inside the given directory.
            System.Environment.SetEnvironmentVariable("BRIRENIX_DATA_FOLDER",
                System.IO.Path.Combine(dir, "data"));
            Model = new();
            var shots = new MainWindow(Model);
            MainWindow = shots; shots.Show();
            Views.GuideShots.SetFolder(dir);
            _ = shots.Dispatcher.InvokeAsync(async () => {
                try { await Views.GuideShots.Run(dir, Model, shots); }
                catch (System.Exception ex) { System.IO.File.WriteAllText(
                    System.IO.Path.Combine(dir, "error.txt"), ex.ToString()); }
                // Exits with code 0 whether the screenshots worked or failed into error.txt.
                System.Environment.Exit(0);
            });
            return;
        }
        Model = new();
        var window = new MainWindow(Model);
        MainWindow = window; window.Show();
        Model.Launch();
    }

    /// <summary>Stops the captions and releases the camera when Windows
    /// ends the session.</summary>
    protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e) {
        base.OnSessionEnding(e);
        Model.Engine.Stop(true);
        Model.Camera.Dispose();
    }

    /// <summary>True when this is the only running copy of the app; otherwise
    /// brings the other copy's window to the front.</summary>
    private static bool OneCopy() {
        // Lowercased so paths differing only in case share one mutex; with no path the empty
        // string is hashed.
        var exe = (System.Environment.ProcessPath ?? "").ToLowerInvariant();
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256, so copies
        // installed in different folders don't block each other.
        var key = System.Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(exe))).Substring(0, 16);
        // Local\ scopes the mutex to the Windows session, and first is false when another process
        // already holds it.
        oneCopy = new System.Threading.Mutex(initiallyOwned: true, "Local\\BRIRENIX-OneCopy-" + key, out bool first);
        if (first) return true;
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        foreach (var other in System.Diagnostics.Process.GetProcessesByName(self.ProcessName)) {
            // Only other processes with the same name that have a main window are brought forward.
            if (other.Id != self.Id && other.MainWindowHandle != System.IntPtr.Zero) {
                ShowWindow(other.MainWindowHandle, 9);
                SetForegroundWindow(other.MainWindowHandle);
            }
        }
        return false;
    }

    /// <summary>Wraps user32's ShowWindow.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(System.IntPtr hWnd, int cmd);

    /// <summary>Wraps user32's SetForegroundWindow.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(System.IntPtr hWnd);
}
