/*
 * Runs the hand tracker as a child process and wires it to a RecognitionLink. Start launches the
 * process, forwards the link's events as its own, and starts two background readers: one copies
 * the tracker's error output to the log file, the other parses its output lines. Submit throttles
 * screen frames to Fps, downscales wide ones in FrameMessage, and writes them to the tracker's
 * input one at a time; tracker results go on to the link's Send. Frames are accepted only after
 * the tracker reports ready with sandboxed true, and only while SetAccepting is on. Stop detaches
 * the tracker and the link under gate, then shuts both down.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace MelriTec.Engine;

/// <summary>
/// The tracker, as a local sandboxed process. Frames go in, hand positions come
/// back out and are passed on to the recognition link, which turns them into text.
/// </summary>
public sealed class SignEngine
{
    public const double Fps = 15;
    public const int MaxWidth = 1280;

    private readonly object gate = new();
    /// <summary>
    /// Static, so frame times are seconds since the type was first used, and all instances share
    /// them.
    /// </summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private AppContainerProcess? tracker;
    private RecognitionLink? link;
    private bool ready;
    private bool accepting;
    /// <summary>
    /// True while a frame write is in flight; Submit drops frames until it clears.
    /// </summary>
    private bool writing;
    private bool stopping;
    /// <summary>
    /// The clock time at which the next frame is due; SetAccepting resets it to 0, so the first
    /// frame after that goes at once.
    /// </summary>
    private double nextDue;

    public event Action<string, string>? Text;     // (full, committed)
    public event Action<bool>? Signing;
    public event Action<bool>? Connection;
    public event Action? Ready;
    public event Action<string, string>? Denied;
    public event Action<string>? Exited;           // A readable error message

    public static string LogFile => Path.Combine(AppInfo.DataFolder, "engine.log");

    public bool IsRunning { get { lock (gate) return tracker is not null; } }
    public bool IsReady { get { lock (gate) return ready; } }

    public void Start(string exe, RecognitionLink link)
    {
        // Any earlier tracker and link are shut down first, with their delayed cleanup.
        Stop(quitting: false);

        link.Text += (full, committed) => Text?.Invoke(full, committed);
        link.Signing += on => Signing?.Invoke(on);
        link.Connection += ok => Connection?.Invoke(ok);
        link.Denied += (reason, message) => Denied?.Invoke(reason, message);

        var p = AppContainerProcess.Start(exe, "");

        lock (gate)
        {
            tracker = p;
            this.link = link;
            ready = false;
            stopping = false;
        }

        link.Start();

        // The worker's error output is its log.
        Task.Run(() =>
        {
            // The log is overwritten at each start and flushed line by line, so it stays current
            // while the tracker runs. It is shared for writing, because the last tracker's reader
            // may still hold it open for a few seconds after a new start.
            using var log = new StreamWriter(
                new FileStream(LogFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            using var errors = new StreamReader(p.StandardError);
            while (errors.ReadLine() is { } line)
            {
                log.WriteLine(line);
            }
        });

        Task.Run(() => ReadOutput(p));
    }

    public void Stop(bool quitting = false)
    {
        RecognitionLink? conn;
        AppContainerProcess? p;
        lock (gate)
        {
            // Clearing everything under gate first makes Submit stop at once, and makes ReadOutput
            // treat the coming exit as expected.
            stopping = true;
            accepting = false;
            ready = false;
            p = tracker;
            conn = link;
            tracker = null;
            link = null;
        }

        if (conn is not null)
        {
            // When quitting, the link gets Stop's one second plus the 300 ms pause here. Otherwise
            // Stop runs after three seconds, which keeps the connection open for queued and
            // returning messages.
            conn.End();
            if (quitting)
            {
                conn.Stop();
                Thread.Sleep(300);      // A chance to send the last of it.
            }
            else
            {
                Task.Delay(3000).ContinueWith(_ => conn.Stop());
            }
        }

        if (p is null)
        {
            return;
        }

        // The worker leaves on its own when its input meets an end.
        try
        {
            // Closing input is the tracker's signal to exit; an IOException here is ignored.
            p.StandardInput.Close();
        }
        catch (IOException)
        {
        }

        // When quitting, the tracker gets up to 2 s to exit, then it is killed, all synchronously;
        // otherwise Kill and Dispose run after 6 s without waiting for an exit.
        if (quitting)
        {
            if (!p.WaitForExit(2000))
            {
                p.Kill();
            }

            p.Dispose();
        }
        else
        {
            // Anything still running after a while is stopped.
            Task.Delay(6000).ContinueWith(_ =>
            {
                p.Kill();
                p.Dispose();
            });
        }
    }

    // Whether frames are taken at all; the server follows along.
    public void SetAccepting(bool on)
    {
        RecognitionLink? conn;
        lock (gate)
        {
            accepting = on;
            nextDue = 0;
            conn = link;
        }

        // The link checks for duplicates itself, so repeated calls send no extra command.
        conn?.SetActive(on);
    }

    public void Clear()
    {
        lock (gate)
        {
            // Called under gate, so Stop can't swap the link out midway.
            link?.Clear();
        }
    }

    // Drops the recognition connection so that it starts over.
    public void Reconnect()
    {
        lock (gate)
        {
            link?.Reconnect();
        }
    }

    // Everything before this point is one finished sentence.
    public void EndSentence()
    {
        lock (gate)
        {
            link?.End();
        }
    }

    // One frame of the conversation going by, as BGRA. Dropped while the engine
    // is still working on the last, and caught back up to live when one clears.
    public void Submit(byte[] bgra, int width, int height, int stride)
    {
        Stream input;
        double now = clock.Elapsed.TotalSeconds;
        lock (gate)
        {
            if (!accepting || !ready || tracker is null || writing)
            {
                return;
            }

            // The 15 ms slack admits frames that arrive slightly early: with nextDue 2.000, a
            // frame at 1.990 passes, and one at 1.980 is dropped.
            if (now < nextDue - 0.015)
            {
                return;
            }

            // The schedule advances by one period but never falls more than one period behind now,
            // so a stall causes no burst. With nextDue 2.0 and now 5.0: max(2.0667, 4.9333) is
            // 4.9333, so the next frame is due at once.
            nextDue = Math.Max(nextDue + 1 / Fps, now - 1 / Fps);
            // Setting writing inside gate keeps a single write in flight; the input stream is
            // captured here, and the message is built outside the lock.
            writing = true;
            input = tracker.StandardInput;
        }

        var message = FrameMessage(bgra, width, height, stride, now);
        Task.Run(() =>
        {
            try
            {
                // Errors such as a pipe closed by Stop are swallowed, and writing is cleared
                // either way, so later frames are not blocked.
                input.Write(message);
                input.Flush();
            }
            catch (Exception)
            {
            }

            lock (gate)
            {
                writing = false;
            }
        });
    }

    // The worker's input: 'F', three u32 little-endian (width, height, row bytes),
    // the send time as a little-endian double, then the pixels row by row.
    private static byte[] FrameMessage(byte[] bgra, int width, int height, int stride, double time)
    {
        // step is the ceiling of width / MaxWidth, and every step-th pixel of every step-th row is
        // kept, without averaging. Width 2560 with height 1440 gives step 2: 1280×720, rows of
        // 5120 bytes, a 3,686,421-byte message. Width 1920 also gives step 2, so 960 wide.
        int step = width > MaxWidth ? (width + MaxWidth - 1) / MaxWidth : 1;
        var w = width / step;
        var h = height / step;
        var row = w * 4;

        // A 21-byte header precedes the pixel rows, which are packed without padding even when the
        // input stride has some.
        var message = new byte[21 + h * row];
        message[0] = 0x46;          // F
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(1), (uint)w);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(5), (uint)h);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(9), (uint)row);
        BinaryPrimitives.WriteDoubleLittleEndian(message.AsSpan(13), time);

        for (var r = 0; r < h; r++)
        {
            if (step == 1)
            {
                // Unscaled rows copy w*4 bytes from the start of each stride-aligned source row.
                Buffer.BlockCopy(bgra, r * stride, message, 21 + r * row, row);
                continue;
            }

            var source = r * step * stride;
            var target = 21 + r * row;
            for (var x = 0; x < w; x++, target += 4)
            {
                Buffer.BlockCopy(bgra, source + x * step * 4, message, target, 4);
            }
        }

        return message;
    }

    // The worker writes one JSON object per line; other types are ignored.
    private void ReadOutput(AppContainerProcess p)
    {
        using var output = new StreamReader(p.StandardOutput);
        // ReadLine returns null once the tracker closes its output, which ends this loop.
        while (output.ReadLine() is { } line)
        {
            JsonElement obj;
            try
            {
                obj = JsonDocument.Parse(line).RootElement;
            }
            catch (JsonException)
            {
                continue;
            }

            switch (obj.GetProperty("type").GetString())
            {
                case "ready":
                    if (!obj.TryGetProperty("sandboxed", out var sandboxed) || sandboxed.ValueKind != JsonValueKind.True)
                    {
                        // It should have refused on its own. It didn't, so it goes, and it is no
                        // longer the tracker; unless Stop has taken it, its handle is let go here.
                        p.Kill();
                        bool current;
                        lock (gate)
                        {
                            current = tracker == p;
                            if (current)
                            {
                                tracker = null;
                            }
                        }

                        if (current)
                        {
                            p.Dispose();
                        }

                        Exited?.Invoke("The tracker wasn't sandboxed, so it was stopped.");
                        return;
                    }

                    // This is the only place ready is set, after the sandbox check.
                    lock (gate)
                    {
                        ready = true;
                    }

                    Ready?.Invoke();
                    break;
                case "frame":
                    var data = Convert.FromBase64String(obj.GetProperty("d").GetString()!);
                    // Results of any length other than 1040 bytes are skipped.
                    if (data.Length != 52 * 5 * 4)
                    {
                        continue;
                    }

                    RecognitionLink? conn;
                    lock (gate)
                    {
                        // The current link may have been replaced or removed since Start, in which
                        // case the result goes to the new link or nowhere.
                        conn = link;
                    }

                    conn?.Send(obj.GetProperty("t").GetDouble(),
                               (byte)obj.GetProperty("f").GetInt32(), data);
                    break;
            }
        }

        bool abnormal;
        lock (gate)
        {
            // The exit counts as an error only when Stop wasn't called and this process is still
            // the current tracker, so the end of a stopped or replaced tracker passes silently.
            abnormal = !stopping && tracker == p;
            if (tracker == p)
            {
                // Clearing tracker makes IsRunning false and stops Submit from writing to a dead
                // process.
                tracker = null;
                ready = false;
            }
        }

        if (abnormal)
        {
            Exited?.Invoke($"The tracker stopped (exit {p.ExitCode}). Details: {LogFile}");
            // Stop can no longer see this process, so its handle is let go here.
            p.Dispose();
        }
    }
}
