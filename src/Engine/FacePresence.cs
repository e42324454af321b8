/*
 * Decides whether captioning should write by running face detection on camera frames in the
 * background and recording when a face was last found. Analyze copies a BGRA frame into a bitmap
 * and starts at most one detection at a time, dropping frames that arrive meanwhile. The detection
 * task stamps the check time, and the sighting time when a face or an error turned up, under the
 * shared lock that IsPresent also reads under.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;

namespace MelriTec.Engine;

/// <summary>
/// Watches video frames for a face on a background task.
///
/// A face seen within the grace period counts as present; when no answer is
/// available, it also counts as present.
/// </summary>
public sealed class FacePresence
{
    /// <summary>How long the last confirmed face keeps captioning alive after it disappears.</summary>
    public double Grace { get; set; } = 2;

    /// <summary>True when captioning should write: a face seen recently, or we cannot tell.</summary>
    public bool IsPresent
    {
        get
        {
            lock (gate)
            {
                // Nobody has looked yet, or the looks stopped -- fail open.
                if (lastChecked == 0 || Stopwatch.GetElapsedTime(lastChecked).TotalSeconds > 5)
                    return true;
                // With Grace 2, a face last seen 1.5 s ago counts as present and one seen 2.5 s
                // ago does not, as long as some check finished within the last 5 s.
                return lastSeen != 0 && Stopwatch.GetElapsedTime(lastSeen).TotalSeconds < Grace;
            }
        }
    }

    /// <summary>Queue a look at this frame. Returns at once; the answer lands in IsPresent.</summary>
    public void Analyze(byte[] bgra, int width, int height)
    {
        lock (gate)
        {
            if (busy) return;   // the last look has not finished; drop this frame
            // Testing and setting busy inside one lock lets only one caller past, so detections
            // never overlap.
            busy = true;
        }

        SoftwareBitmap bitmap;
        try
        {
            bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Ignore);
            // The array must hold width*height*4 bytes with no row padding; a shorter one throws
            // here and clears busy through the catch.
            bitmap.CopyFromBuffer(bgra.AsBuffer(0, width * height * 4));
        }
        catch
        {
            lock (gate) busy = false;   // cannot look at this frame; allow the next one
            return;
        }
        _ = Task.Run(async () =>
        {
            bool found;
            // The task owns the bitmap and disposes it once detection ends.
            using (bitmap)
            {
                try
                {
                    // Because busy allows one task at a time, this lazy creation runs on only one
                    // task at once, and the detector is then reused.
                    detector ??= await FaceDetector.CreateAsync();
                    // Detection runs on a Gray8 copy of the BGRA frame.
                    using var gray = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Gray8);
                    found = (await detector.DetectFacesAsync(gray)).Count > 0;
                }
                catch
                {
                    // No face reader on this machine, or the frame did not convert. Say a face
                    // is there rather than switch off for something we could not measure.
                    found = true;
                }
            }
            lock (gate)
            {
                lastChecked = Stopwatch.GetTimestamp();
                // A failed detection also sets found, so it counts as a sighting.
                if (found) lastSeen = lastChecked;
                // Busy is cleared last, after both timestamps are written.
                busy = false;
            }
        });
    }

    private readonly object gate = new();

    /// <summary>Created on first use and reused.</summary>
    private FaceDetector? detector;

    private bool busy;

    /// <summary>Timestamps from Stopwatch.GetTimestamp; 0 means never.</summary>
    private long lastSeen, lastChecked;
}
