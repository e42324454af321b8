/*
 * Runs the frame loop that joins webcam video and the caption bar. Webcam frames arrive on the
 * capture's thread, are copied into a shared buffer under gate, and wake the loop through
 * frameReady. The loop thread alone owns the FrameComposer and CaptionBar. Text and style from
 * other threads wait in pending fields until the loop takes them. Each pass applies any new style,
 * draws the newest video, updates the bar and raises Output, and raises Preview on every second
 * pass.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Media;

namespace MelriTec.Engine;

/// <summary>
/// Composes webcam video and the caption bar into output frames on a thread of its own.
/// </summary>
public sealed class CaptionPipeline
{
    public bool IsRunning { get; private set; }

    public event Action<byte[]>? Preview;
    public event Action<byte[]>? Output;
    public event Action<byte[], int, int, int>? WebcamFrame;
    public event Action<byte[], int, int>? WebcamSample;
    public event Action<string>? Status;

    private WebcamCapture? webcam;
    private readonly object gate = new();
    private readonly AutoResetEvent frameReady = new(false);
    private Thread? thread;
    private byte[] latest = [];
    private volatile bool running;
    private long lastFrameTicks;

    public long LastWebcamFrame => Interlocked.Read(ref lastFrameTicks);
    private int latestW, latestH, latestStride;
    private bool latestFresh;

    /// <summary>Full text and the committed part of it.</summary>
    private (string Text, string Committed)? pendingText;
    private CaptionStyle? pendingStyle;
    private CaptionStyle style;

    public CaptionPipeline(CaptionStyle style) => this.style = style;

    public string WebcamName => webcam?.CameraName ?? "";

    public void SetText(string full, string committed)
    {
        // Only the newest text is kept, so several calls between passes become one bar update.
        lock (gate) pendingText = (full, committed);
    }

    public void SetStyle(CaptionStyle s)
    {
        lock (gate) pendingStyle = s;
    }

    public async Task Start(string cameraId)
    {
        if (IsRunning) return;
        // Set before the first await so a second Start during webcam startup returns at once.
        IsRunning = true;
        running = true;
        thread = new Thread(Loop) { IsBackground = true, Name = "Caption pipeline" };
        // The loop draws with WPF objects, which need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        await StartWebcam(cameraId);
    }

    public async Task SwitchWebcam(string cameraId)
    {
        if (!IsRunning) return;
        var old = webcam;
        webcam = null;
        if (old != null) await old.DisposeAsync();
        await StartWebcam(cameraId);
    }

    private async Task StartWebcam(string cameraId)
    {
        var capture = new WebcamCapture();
        capture.Frame += OnWebcamFrame;
        try
        {
            await capture.Start(cameraId);
            // A Stop during the startup found no webcam to let go, so this one is let go here.
            if (!running)
            {
                await capture.DisposeAsync();
                return;
            }
            webcam = capture;
        }
        catch (Exception e)
        {
            // A camera that fails to start is reported and dropped, and the loop goes on emitting
            // caption-only frames.
            Status?.Invoke(e.Message);
            await capture.DisposeAsync();
        }
    }

    public async Task Stop()
    {
        if (!IsRunning) return;
        running = false;
        // Wakes the loop so it sees running = false without waiting out its 100 ms timeout.
        frameReady.Set();
        var cam = webcam;
        webcam = null;
        if (cam != null) await cam.DisposeAsync();
        thread?.Join(2000);
        IsRunning = false;
    }

    private void OnWebcamFrame(byte[] pixels, int w, int h, int stride)
    {
        Interlocked.Exchange(ref lastFrameTicks, Stopwatch.GetTimestamp());
        WebcamFrame?.Invoke(pixels, w, h, stride);
        // WebcamSample fires on the 6th, 12th, 18th frame and so on.
        if (++sampleCount % 6 == 0) WebcamSample?.Invoke(pixels, w, h);
        lock (gate)
        {
            // Only the newest frame is kept: a newer frame overwrites one the loop has not taken,
            // and repeated Sets on the AutoResetEvent wake the loop once.
            if (latest.Length != pixels.Length) latest = new byte[pixels.Length];
            Buffer.BlockCopy(pixels, 0, latest, 0, pixels.Length);
            latestW = w; latestH = h; latestStride = stride;
            latestFresh = true;
        }
        frameReady.Set();
    }
    private int sampleCount;

    /// <summary>Owns the compositor and the bar, and runs on their own thread.</summary>
    private void Loop()
    {
        var composer = new FrameComposer();
        var bar = new CaptionBar(style);
        var webcamPixels = Array.Empty<byte>();
        var frameCount = 0;
        Paint(composer, bar);
        composer.DrawVideo(null, 0, 0, 0);

        while (running)
        {
            // The timeout keeps the loop running about ten times a second without video, so
            // captions and scrolling still advance.
            var hasFrame = frameReady.WaitOne(100);
            if (!running) break;

            var styleChanged = ApplyStyle(composer, bar);

            int width; int height; int stride; var fresh = hasFrame;
            lock (gate)
            {
                if (hasFrame && latestFresh)
                {
                    if (webcamPixels.Length != latest.Length) webcamPixels = new byte[latest.Length];
                    Buffer.BlockCopy(latest, 0, webcamPixels, 0, latest.Length);
                    width = latestW; height = latestH; stride = latestStride;
                    latestFresh = false;
                }
                else { width = height = stride = 0; fresh = false; }
            }
            if (fresh) composer.DrawVideo(webcamPixels, width, height, stride);
            else
            {
                // With no new frame, a pass is skipped while the webcam delivered within the last
                // 0.3 s, so output follows the camera's rate. Without frames for longer, or ever,
                // passes emit caption-only frames.
                if (Stopwatch.GetElapsedTime(LastWebcamFrame).TotalSeconds < 0.3 && LastWebcamFrame != 0) continue;
                if (styleChanged) composer.DrawVideo(null, 0, 0, 0);
            }

            Emit(composer, bar, ++frameCount);
        }
    }

    private void Paint(FrameComposer composer, CaptionBar bar)
    {
        var color = style.BackgroundColor.Color(1);
        composer.FillBackground(color.R, color.G, color.B);
        composer.DrawBar(bar.Pixels);
    }

    private bool ApplyStyle(FrameComposer composer, CaptionBar bar)
    {
        CaptionStyle? s;
        // Taking and clearing the pending style under the lock applies each change once.
        lock (gate) { s = pendingStyle; pendingStyle = null; }
        if (s == null) return false;
        style = s;
        bar.SetStyle(s);
        Paint(composer, bar);
        return true;
    }

    private void Emit(FrameComposer composer, CaptionBar bar, int frameCount)
    {
        (string Text, string Committed)? text;
        lock (gate) { text = pendingText; pendingText = null; }
        if (text != null)
        {
            bar.Update(text.Value.Text, text.Value.Committed);
            composer.DrawBar(bar.Pixels);
        }
        else if (bar.IsAnimating)
        {
            // Redraws only while scrolling, so an unchanged bar is not re-rendered every pass.
            bar.Redraw();
            composer.DrawBar(bar.Pixels);
        }

        Output?.Invoke(composer.Canvas);
        // Preview gets every second output frame, for example 15 of 30.
        if (frameCount % 2 == 0) Preview?.Invoke(composer.Canvas);
    }
}
