/*
 * Finds the machine's color cameras, skipping any group whose name starts with MelriTec, and
 * streams one of them as BGRA frames. Start picks the group, opens it for exclusive video capture
 * into CPU memory, chooses the format nearest 1280x720 and attaches a realtime frame reader. Each
 * arriving frame is converted to BGRA if needed, copied into one reused byte array and raised
 * through Frame. DisposeAsync stops the reader before releasing the capture.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace MelriTec.Engine;

/// <summary>
/// Webcam feed via Windows.Media.Capture.Frames. Picks the format closest to 720p
/// (at most 1920 wide), preferring the highest frame rate among equals.
/// </summary>
public sealed class WebcamCapture : IAsyncDisposable
{
    private MediaCapture? capture;
    private MediaFrameReader? reader;
    private byte[] pixels = Array.Empty<byte>();
    public string CameraName { get; private set; } = "";
    /// <summary>
    /// When set, Cameras returns this list as is and never queries the hardware.
    /// </summary>
    internal static IReadOnlyList<(string Id, string Name)>? Staged;

    public event Action<byte[], int, int, int>? Frame; // BGRA, width, height, stride

    /// <summary>Cameras to show in the picker: every source group with a color stream.</summary>
    public static async Task<IReadOnlyList<(string Id, string Name)>> Cameras() =>
        Staged ?? (await Webcams()).Select(g => (g.Id, g.DisplayName)).ToList();

    private static async Task<List<MediaFrameSourceGroup>> Webcams() =>
        (await MediaFrameSourceGroup.FindAllAsync())
            .Where(g => g.SourceInfos.Any(s => s.SourceKind == MediaFrameSourceKind.Color) &&
                        !g.DisplayName.StartsWith("MelriTec", StringComparison.OrdinalIgnoreCase)) // our own device, not a real camera
            .ToList();

    /// <summary>Open and start streaming.</summary>
    public async Task Start(string? groupId = null)
    {
        var groups = await Webcams();
        // A null or unmatched id falls back to the first camera, and an empty list throws.
        var group = groups.FirstOrDefault(g => g.Id == groupId) ?? groups.FirstOrDefault()
            ?? throw new InvalidOperationException("No camera found. Connect a webcam.");
        CameraName = group.DisplayName;

        capture = new MediaCapture();
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });
        }
        catch (UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Windows is blocking the camera. Open Settings > Privacy & security > Camera and turn on camera access for desktop apps.");
        }

        var source = capture.FrameSources.Values.First(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
        // Formats are ranked by how far width plus height lie from 1280x720: 1280x720 scores 0,
        // 640x480 scores 880 and 1920x1080 scores 1000, so 640x480 beats 1080p. Ties go to the
        // highest frame rate, and Max guards against a zero denominator. If no format is at most
        // 1920 wide, the camera keeps its current format.
        var fmt = source.SupportedFormats.Where(f => f.VideoFormat.Width <= 1920)
            .OrderBy(f => Math.Abs((int)f.VideoFormat.Width - 1280) + Math.Abs((int)f.VideoFormat.Height - 720))
            .ThenByDescending(f => (double)f.FrameRate.Numerator / Math.Max(1u, f.FrameRate.Denominator))
            .FirstOrDefault();
        if (fmt != null) await source.SetFormatAsync(fmt);

        reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
        reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        reader.FrameArrived += OnFrame;
        var status = await reader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException(status == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
                ? "Another app is using the camera. Close it and try again."
                : $"The camera didn't start ({status}).");
    }

    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Only the newest frame is taken, and null means none was ready.
        using var held = sender.TryAcquireLatestFrame();
        var src = held?.VideoMediaFrame?.SoftwareBitmap;
        if (src == null) return;
        using (src)
        {
            var bitmap = src.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? src : SoftwareBitmap.Convert(src, BitmapPixelFormat.Bgra8);
            var w = bitmap.PixelWidth;
            var h = bitmap.PixelHeight;
            var need = w * h * 4; // Bgra8 is 4 bytes/px
            // The array is reallocated only when the frame size changes, so the same array goes to
            // every subscriber and is overwritten by the next frame.
            if (pixels.Length != need) pixels = new byte[need];
            bitmap.CopyToBuffer(pixels.AsBuffer());
            // Only a converted copy is disposed here, because the original is disposed by the
            // using block.
            if (bitmap != src) bitmap.Dispose();

            // Rows are tightly packed, so the stride is the width times four.
            Frame?.Invoke(pixels, w, h, w * 4);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (reader != null)
        {
            // The handler is unhooked before stopping so that no frame is raised during teardown.
            reader.FrameArrived -= OnFrame;
            await reader.StopAsync();
            reader.Dispose();
        }
        capture?.Dispose();
    }
}
