/*
 * The app's state and the one place that joins its parts. It creates the account, the updater, the
 * hotkeys, the captions engine, the caption camera, the frame pipeline and the face check, and
 * wires them together: webcam frames go to the engine (while a face is in view, when that is
 * asked for), the engine's text goes to the caption bar, output frames go to the caption camera
 * and preview frames to the window. Events from the parts' own threads are brought to the
 * interface thread, where every change the views read ends in Changed.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelriTec.Engine;

namespace MelriTec;

/// <summary>What the window shows, and the actions its buttons take.</summary>
internal sealed class AppModel
{
    /// <summary>The tracker, published into a folder of its own beside the app, so that the
    /// sandbox is given read access to that folder alone.</summary>
    private static readonly string TrackerExe =
        Path.Combine(AppContext.BaseDirectory, "Tracker", "MelriTec.Tracker.exe");

    /// <summary>The tracker's model, named in the link's hello so the server reads its results
    /// right: 52 points of 5 values each.</summary>
    private const string TrackerModel = "landmarks-52x5";

    private readonly Dispatcher ui = Dispatcher.CurrentDispatcher;
    private readonly CaptionPipeline pipeline;
    private readonly FacePresence face = new();

    /// <summary>The last preview frame, handed to the interface thread; previewQueued is 1 while
    /// it waits there, and frames that come meanwhile are dropped.</summary>
    private byte[] previewFrame = [];
    private int previewQueued;

    /// <summary>The engine's progress since captions started: whether the link is connected (null
    /// until it first is), whether signing is seen, and what stopped it.</summary>
    private bool? connected;
    private bool signing;
    private string? failure;
    /// <summary>Whether a face was in view at the last frame, so losing it ends the sentence once.</summary>
    private bool facePresent = true;

    public Account Account { get; } = new();
    public Updates Updates { get; } = new();
    public Settings Settings { get; } = Settings.Current;
    public Hotkeys Hotkeys { get; }
    public SignEngine Engine { get; } = new();
    public CaptionCamera Camera { get; } = new();

    /// <summary>Raised on the interface thread whenever something the views read changes.</summary>
    public event Action? Changed;

    public bool Busy { get; private set; }
    public bool CaptionsActive { get; private set; }
    public EngineDisplay Display { get; private set; }

    /// <summary>What stopped captions, else what is wrong with the camera, else what to do now.</summary>
    public string Status => failure ?? CameraProblem ?? Display switch
    {
        EngineDisplay.Warming => "Starting captions…",
        EngineDisplay.Ready => "Captions are on. Sign, and your words appear under your video.",
        EngineDisplay.Watching => "Reading your signs.",
        EngineDisplay.Reconnecting => "The connection to the captions server dropped. Reconnecting…",
        _ => Account.IsSignedIn ? "Captions are off. Click Start captions when you're ready to sign." : "Sign in to use captions.",
    };

    /// <summary>The video others see, copied from the pipeline's preview frames.</summary>
    public WriteableBitmap Preview { get; } = new(FrameComposer.Width, FrameComposer.Height, 96, 96, PixelFormats.Bgr32, null);
    public bool HasPreview { get; private set; }

    /// <summary>All the words so far, and the part of them that is settled.</summary>
    public string CaptionText { get; private set; } = "";
    public string CommittedText { get; private set; } = "";

    public bool CameraStarted => WebcamName.Length > 0;
    /// <summary>Why the webcam didn't start, or null.</summary>
    public string? CameraProblem { get; private set; }
    public string WebcamName { get; private set; } = "";
    public bool CaptionCameraOn => Camera.IsOn;

    public AppModel()
    {
        Hotkeys = new Hotkeys(this);
        pipeline = new CaptionPipeline(Settings.Style);
        pipeline.Output += Camera.WriteFrame;
        pipeline.Preview += OnPreview;
        // Raised while StartCamera or SwitchWebcam awaits the webcam, on the interface thread,
        // before they tell the views.
        pipeline.Status += message => CameraProblem = message;
        pipeline.WebcamFrame += OnWebcamFrame;
        pipeline.WebcamSample += (pixels, width, height) =>
        {
            if (CaptionsActive && Settings.RequireFace) face.Analyze(pixels, width, height);
        };

        Engine.Text += (full, committed) =>
        {
            pipeline.SetText(full, committed);
            Post(() => { CaptionText = full; CommittedText = committed; });
        };
        Engine.Signing += on => Post(() => signing = on);
        Engine.Connection += ok => Post(() => connected = ok);
        Engine.Ready += () =>
        {
            Engine.SetAccepting(true);
            ui.BeginInvoke(Refresh);
        };
        Engine.Exited += message => Post(() => Stopped(message));
        Engine.Denied += (reason, message) => Post(() => Account.Denied(reason, message));

        Account.Changed += () => Post(() => { if (!Account.IsSignedIn) StopCaptions(); });
        Account.Approved += () => ui.BeginInvoke(Refresh);
        Updates.Changed += () => ui.BeginInvoke(Refresh);
    }

    /// <summary>Checks for updates and the account and, once setup is done, starts the camera.</summary>
    public void Launch()
    {
        Updates.Start(new DispatcherSynchronizationContext(ui));
        _ = Account.Restore();
        if (Settings.Onboarded) _ = StartCamera();
    }

    /// <summary>Starts the webcam, or tries it again after a problem, and the caption camera.</summary>
    public async Task StartCamera()
    {
        CameraProblem = null;
        if (!pipeline.IsRunning) await pipeline.Start(Settings.WebcamID);
        else if (!CameraStarted) await pipeline.SwitchWebcam(Settings.WebcamID);
        Camera.Start();
        CameraChanged();
    }

    public async Task SwitchWebcam(string id)
    {
        Settings.WebcamID = id;
        Settings.Save();
        CameraProblem = null;
        await pipeline.SwitchWebcam(id);
        CameraChanged();
    }

    private void CameraChanged()
    {
        WebcamName = pipeline.WebcamName;
        Changed?.Invoke();
    }

    /// <summary>Starts the tracker and the link to the captions server; only when signed in.</summary>
    public async void StartCaptions()
    {
        if (Busy || CaptionsActive || !Account.IsSignedIn || Account.Token is not { } token) return;
        Busy = true;
        CaptionsActive = true;
        failure = null;
        Refresh();
        try
        {
            await Task.Run(() => AppContainerProcess.AllowRead(Path.GetDirectoryName(TrackerExe)!));
            StartEngine(token);
        }
        catch (Exception e) { Stopped("Captions didn't start: " + e.Message); }
        Busy = false;
        Refresh();
    }

    /// <summary>A new link, with the settings of the moment, for the engine; the engine stops
    /// the tracker and the link it had.</summary>
    private void StartEngine(string token)
    {
        connected = null;
        signing = false;
        var server = AppInfo.Server;
        var socket = new UriBuilder(server) { Scheme = server.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" }.Uri;
        Engine.Start(TrackerExe, new RecognitionLink(new Uri(socket, "api/app/recognize"), token,
            Settings.ShowOffensive, AppInfo.Version, AppInfo.WindowsVersion, TrackerModel));
    }

    /// <summary>Captions stop, with what went wrong, if anything, for Status to show.</summary>
    private void Stopped(string? why)
    {
        Engine.Stop();
        CaptionsActive = false;
        failure = why;
    }

    public void StopCaptions()
    {
        if (!CaptionsActive || Busy) return;
        Stopped(null);
        Refresh();
    }

    public void ToggleCaptions()
    {
        if (CaptionsActive) StopCaptions();
        else StartCaptions();
    }

    public void ClearCaptions()
    {
        Engine.Clear();
        pipeline.SetText("", "");
        CaptionText = CommittedText = "";
        Changed?.Invoke();
    }

    public void SignOut()
    {
        StopCaptions();
        Account.SignOut();
    }

    public void SetStyle(CaptionStyle style)
    {
        Settings.Style = style;
        Settings.Save();
        pipeline.SetStyle(style);
    }

    /// <summary>The link tells the server only in its hello, so running captions start again
    /// with a new link.</summary>
    public void SetShowOffensive(bool on)
    {
        Settings.ShowOffensive = on;
        Settings.Save();
        if (!CaptionsActive || Busy || Account.Token is not { } token) return;
        try { StartEngine(token); }
        catch (Exception e) { Stopped("Captions didn't start: " + e.Message); }
        Refresh();
    }

    /// <summary>Stops the engine as the app quits, then the frames, then the caption camera.</summary>
    public async Task Shutdown()
    {
        await Task.Run(() => Engine.Stop(quitting: true));
        await pipeline.Stop();
        Camera.Dispose();
    }

    /// <summary>Works out the display from where captions stand, and tells the views.</summary>
    private void Refresh()
    {
        Display = failure != null ? EngineDisplay.Offline
            : !CaptionsActive ? EngineDisplay.Off
            : !Engine.IsReady || connected is null ? EngineDisplay.Warming
            : connected == false ? EngineDisplay.Reconnecting
            : signing ? EngineDisplay.Watching
            : EngineDisplay.Ready;
        Changed?.Invoke();
    }

    /// <summary>Frames go to the engine; with the face check on, only while a face is in view,
    /// and losing it ends the sentence.</summary>
    private void OnWebcamFrame(byte[] pixels, int width, int height, int stride)
    {
        if (!CaptionsActive) return;
        if (Settings.RequireFace)
        {
            var present = face.IsPresent;
            if (!present && facePresent) Engine.EndSentence();
            facePresent = present;
            if (!present) return;
        }
        Engine.Submit(pixels, width, height, stride);
    }

    private void OnPreview(byte[] canvas)
    {
        if (Interlocked.Exchange(ref previewQueued, 1) == 1) return;
        if (previewFrame.Length != canvas.Length) previewFrame = new byte[canvas.Length];
        Buffer.BlockCopy(canvas, 0, previewFrame, 0, canvas.Length);
        ui.BeginInvoke(() =>
        {
            Preview.WritePixels(new Int32Rect(0, 0, FrameComposer.Width, FrameComposer.Height), previewFrame, FrameComposer.Stride, 0);
            Volatile.Write(ref previewQueued, 0);
            if (HasPreview) return;
            HasPreview = true;
            Changed?.Invoke();
        });
    }

    /// <summary>Runs the change on the interface thread, then tells the views.</summary>
    private void Post(Action change) => ui.BeginInvoke(() =>
    {
        change();
        Refresh();
    });
}
