/*
 * Asks a server whether a newer Windows build of Live Captions exists, keeps the answer as
 * observable state, and on request downloads the installer and opens it. Start checks once and
 * arms a six-hour timer; Check fills Latest and State; Download moves State through Downloading to
 * Downloaded or Failed. AskLater and Skip hide the prompt, and each state change raises Changed. A
 * skipped version is saved in Settings.Current and survives restarts, while an AskLater choice
 * lasts only as long as this instance.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace MelriTec;

// The updater for Live Captions — /api/app/account tells of a newer release,
// /api/app/download fetches its installer, both with the signed-in identity.
internal sealed class Updates
{
    public enum Kind { UpToDate, Available, Downloading, Downloaded, Failed }

    public Kind State { get; private set; }
    public Release? Latest { get; private set; }
    public double Progress { get; private set; }
    public string? DownloadedFile { get; private set; }
    public string? Error { get; private set; }
    public DateTime? LastChecked { get; private set; }

    /// <summary>
    /// Groups yields only the non-empty categories, in a fixed order, each under its display title.
    /// </summary>
    public sealed record Changes(string Version, string[] Added, string[] Changed, string[] Fixed, string[] Removed)
    {
        public IEnumerable<(string Title, string[] Items)> Groups => new[]
        {
            ("New", Added), ("Changed", Changed), ("Fixed", Fixed), ("Removed", Removed),
        }.Where(g => g.Item2.Length > 0);
    }
    public sealed record Release(string Version, string Notes, List<Changes> ChangeList);

    public bool WindowOpen { get; set; }
    public event Action? Changed;
    /// <summary>
    /// Sets a release and state without any request, and opens the window only for Available.
    /// </summary>
    internal void Stage(Release release, Kind state)
    {
        Latest = release;
        State = state;
        LastChecked = DateTime.Now;
        WindowOpen = state == Kind.Available;
        Changed?.Invoke();
    }

    private System.Threading.Timer? timer;

    // Checks now, then every six hours on the UI thread.
    public void Start(SynchronizationContext ui)
    {
        // The first tick comes six hours after Start, and the callback runs on a pool thread, so
        // it posts Check to the UI context. The Task that Check returns is not awaited.
        timer = new System.Threading.Timer(_ => ui.Post(_ => Check(), null), null,
                          TimeSpan.FromHours(6), TimeSpan.FromHours(6));
        _ = Check();
    }

    /// <summary>
    /// Notice shows the latest release whatever its State, hiding only a skipped version.
    /// </summary>
    public Release? Notice => Latest is { } l && l.Version != Settings.Current.SkippedUpdate ? l : null;
    /// <summary>
    /// ShouldAsk also needs an Available state and a version that AskLater has not deferred.
    /// </summary>
    public bool ShouldAsk => State == Kind.Available && Latest is { } l
                             && l.Version != Settings.Current.SkippedUpdate
                             && l.Version != later;
    /// <summary>
    /// This is held in memory only, and stays empty until AskLater runs.
    /// </summary>
    private string later = "";

    public void AskLater()
    {
        if (Latest != null) later = Latest.Version;
        WindowOpen = false; Changed?.Invoke();
    }

    public void Skip()
    {
        if (Latest != null)
        {
            Settings.Current.SkippedUpdate = Latest.Version;
            Settings.Current.Save();
        }
        WindowOpen = false; Changed?.Invoke();
    }

    public async Task Check()
    {
        var token = Account.Token;
        // Without a sign-in, no request is made and the state stays as it was.
        if (token is null) return;
        System.Text.Json.JsonElement body;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                new Uri(AppInfo.Server, $"api/app/account?version={AppInfo.Version}&app=live-captions&platform=windows"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(req);
            // A status other than 200, or any exception, returns early, and LastChecked and State
            // stay as they were.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) return;
            body = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }
        catch { return; }
        LastChecked = DateTime.Now;
        // The reply counts as an update only when latest is an object for this app and platform
        // whose version is newer. Any other reply clears Latest and reports UpToDate.
        if (!body.TryGetProperty("latest", out var l) || l.ValueKind != System.Text.Json.JsonValueKind.Object
            || Str(l, "app") != "live-captions" || Str(l, "platform") != "windows" || !IsNewer(Str(l, "version"), AppInfo.Version))
        {
            State = Kind.UpToDate; Latest = null; Changed?.Invoke(); return;
        }
        // The whole history, not just the versions between where the buyer
        // is and where the product is — the current release's entry can
        // carry notes that applied to an earlier one.
        var list = new List<Changes>();
        // A missing or non-array changes field gives an empty list. Missing fields in an entry
        // become "" or empty arrays.
        if (body.TryGetProperty("changes", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var e in c.EnumerateArray())
                list.Add(new Changes(Str(e, "version"), Arr(e, "added"), Arr(e, "changed"), Arr(e, "fixed"), Arr(e, "removed")));
        var release = new Release(Str(l, "version"), Str(l, "notes"), list);
        // A release already being fetched, or fetched, stays as it is.
        if (State is Kind.Downloading or Kind.Downloaded && Latest?.Version == release.Version) return;
        Latest = release;
        State = Kind.Available;
        Changed?.Invoke();
    }

    /// <summary>
    /// One client is shared by Check and Download, and the long timeout leaves room for the
    /// installer.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    // The bundle itself, streamed to the Downloads folder and then opened —
    // which for the installer is the whole of installing it. Nothing writes
    // over the running copy.
    public async Task Download()
    {
        // A download needs both a token and a known release; otherwise nothing changes.
        if (Account.Token is not { } token || Latest is not { } release) return;
        State = Kind.Downloading;
        Progress = 0; Error = null;
        Changed?.Invoke();
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                new Uri(AppInfo.Server, "api/app/download?app=live-captions&platform=windows"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"The download didn't work ({(int)response.StatusCode}).");
            // With no Content-Length, total is 0 and Progress stays at 0 until the download ends.
            var total = response.Content.Headers.ContentLength ?? 0;
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var name = $"MelriTec {release.Version} Setup.exe";
            // The version comes from the server, so the file name is checked for invalid
            // characters. The resolved path must also sit directly in Downloads, compared without
            // regard to case.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new IOException("The update's version isn't a valid file name.");
            var dest = Path.GetFullPath(Path.Combine(downloads, name));
            if (!string.Equals(Path.GetDirectoryName(dest), Path.GetFullPath(downloads), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The update's version isn't a valid file name.");
            // File.Create replaces an earlier file of the same name.
            await using (var file = File.Create(dest))
            await using (var stream = await response.Content.ReadAsStreamAsync())
            {
                var buffer = new byte[64 * 1024];
                long read = 0;
                var lastReport = DateTime.Now;
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n));
                    read += n;
                    // Reports come at most every 200 ms. For example, 30 MB read of 60 MB gives a
                    // Progress of 0.5.
                    if (total > 0 && (DateTime.Now - lastReport).TotalMilliseconds > 200)
                    {
                        Progress = (double)read / total;
                        lastReport = DateTime.Now;
                        Changed?.Invoke();
                    }
                }
            }
            DownloadedFile = dest;
            State = Kind.Downloaded;
            Changed?.Invoke();
            // Declining the elevation prompt throws; the installer stays downloaded, to open again.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dest) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }
        catch (Exception e)
        {
            // IOException messages, including the ones thrown above, are shown as they are. Any
            // other failure, such as an HTTP error or a timeout, gets a general message.
            Error = e is IOException ? e.Message : "Couldn't reach the server.";
            State = Kind.Failed;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Versions are compared part by part as integers. Missing or non-numeric parts count as 0, so
    /// "1.10" is newer than "1.9", and "1.2" is not newer than "1.2.0".
    /// </summary>
    public static bool IsNewer(string a, string b)
    {
        static int[] Parts(string v) => v.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var A = Parts(a); var B = Parts(b);
        for (int i = 0; i < Math.Max(A.Length, B.Length); i++)
        {
            int x = i < A.Length ? A[i] : 0, y = i < B.Length ? B[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>
    /// Gives "" when the key is missing or its value is not a string.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement o, string k)
        => o.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString()! : "";
    /// <summary>
    /// Leaves out array items that are not strings, and gives an empty array when the key is
    /// missing or not an array.
    /// </summary>
    private static string[] Arr(System.Text.Json.JsonElement o, string k)
        => o.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Array
           ? v.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String).Select(e => e.GetString()!).ToArray()
           : Array.Empty<string>();
}
