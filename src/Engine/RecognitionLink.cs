/*
 * Keeps one WebSocket to the recognition server alive in a background loop. Start runs Run, which
 * connects with a bearer token, runs a Session until the socket drops, then waits and reconnects.
 * Callers queue outgoing messages through Post into the current session's bounded outbox, and Post
 * drops them when no session is open. Incoming text is parsed by Handle, which updates the caption
 * fields and raises the events. Shared fields are guarded by gate, and events are raised outside
 * it.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace MelriTec.Engine;

/// <summary>
/// The recognition connection, and no more. It carries tracker results to the
/// recognition server and the caption text back. It reconnects on its own until
/// it is stopped or refused.
/// </summary>
public sealed class RecognitionLink
{
    private readonly Uri url;
    private readonly string token;
    private readonly string version;
    private readonly string os;
    private readonly string model;
    private readonly bool showOffensive;
    /// <summary>
    /// Stop cancels this one second after it is called; it ends the retry delay, the connect
    /// attempt, and every send and receive, so the loop and the session unwind together.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private readonly object gate = new();
    private Channel<(WebSocketMessageType Type, byte[] Data)>? outbox;
    private ClientWebSocket? socket;
    private bool active;
    /// <summary>
    /// Set by Stop, by a 401 or 403 on connect, or by a denied message; once set, Run returns at
    /// its next check and never connects again.
    /// </summary>
    private bool stopped;

    // The text: every result supersedes the last.
    private string carry = "";
    /// <summary>
    /// done and current hold the server's committed and in-progress text for this session; carry
    /// holds the words of earlier sessions, folded in at each Session start.
    /// </summary>
    private string done = "";
    private string current = "";

    /// <summary>
    /// Arguments are (full, committed): committed is carry plus done, and full adds current.
    /// </summary>
    public event Action<string, string>? Text;
    public event Action<bool>? Signing;
    public event Action<bool>? Connection;
    public event Action<string, string>? Denied;

    public RecognitionLink(Uri url, string token, bool showOffensive,
                           string version, string os, string model)
    {
        this.url = url;
        this.token = token;
        this.showOffensive = showOffensive;
        this.version = version;
        this.os = os;
        this.model = model;
    }

    public void Start() => Task.Run(Run);

    /// <summary>
    /// The link is marked stopped first so that Run starts no new connection. Completing the outbox
    /// lets the sender drain what is queued and then close its side of the socket, while the
    /// delayed cancel bounds how long that may take.
    /// </summary>
    public void Stop()
    {
        lock (gate)
        {
            stopped = true;
        }

        // A few moments for the last words to get out, then lights out.
        stopping.CancelAfter(TimeSpan.FromSeconds(1));

        lock (gate)
        {
            outbox?.Writer.TryComplete();
        }
    }

    // --- sending -------------------------------------------------------

    // One tracker result: 'L', the time, the flags, then the raw floats.
    public void Send(double time, byte flags, byte[] floats)
    {
        // Layout is 1 tag byte, an 8-byte little-endian double, 1 flag byte, then the floats as
        // given; a 1040-byte floats array gives a 1050-byte packet.
        var packet = new byte[1 + 8 + 1 + floats.Length];
        packet[0] = 0x4C;
        BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(1), time);
        packet[9] = flags;
        floats.CopyTo(packet, 10);
        Post(WebSocketMessageType.Binary, packet);
    }

    // This sentence is over.
    public void End() => Command("end");

    // Drop the connection without saying goodbye; the next loop pass reconnects
    // and collects anything that was waiting.
    public void Reconnect()
    {
        ClientWebSocket? s;
        lock (gate)
        {
            s = socket;
        }

        // Abort makes the pending receive in Session throw, which ends the session; Run then
        // handles it like any drop, raising Connection(false) and reconnecting after one second.
        s?.Abort();
    }

    // The server recognizes only while this is on.
    public void SetActive(bool on)
    {
        lock (gate)
        {
            // Repeated calls with the same value send nothing, and the stored value is replayed as
            // a start command at the next Session.
            if (on == active)
            {
                return;
            }

            active = on;
        }

        Command(on ? "start" : "stop");
    }

    // An empty screen, upstream too: the server's bookkeeping goes before the
    // next sentence builds on it.
    public void Clear()
    {
        lock (gate)
        {
            carry = done = current = "";
        }

        Report();
        Command("clear");
    }

    /// <summary>
    /// Produces e.g. {"cmd": "end"}, sent as a UTF-8 text frame.
    /// </summary>
    private void Command(string name) =>
        Post(WebSocketMessageType.Text, Encoding.UTF8.GetBytes("{\"cmd\": \"" + name + "\"}"));

    private void Post(WebSocketMessageType kind, byte[] data)
    {
        lock (gate)
        {
            // TryWrite on a DropOldest channel succeeds while the channel is open and evicts the
            // oldest item when 64 are waiting; once the channel is completed, the message is
            // dropped without notice.
            outbox?.Writer.TryWrite((kind, data));
        }
    }

    private void Report()
    {
        string full, committed;
        lock (gate)
        {
            committed = Join(carry, done);
            full = Join(committed, current);
        }

        Text?.Invoke(full, committed);
    }

    /// <summary>
    /// Empty parts are skipped, so Join("", "a b", "c") gives "a b c" and all-empty input gives "".
    /// </summary>
    private static string Join(params string[] parts) =>
        string.Join(" ", parts.Where(p => p.Length > 0));

    // --- the pipe --------------------------------------------------------

    private async Task Run()
    {
        // Backoff after failed connects runs 1, 2, 4, 8, 15, 15… seconds, and goes back to 1 after
        // any successful connect.
        var wait = TimeSpan.FromSeconds(1);
        while (true)
        {
            lock (gate)
            {
                if (stopped)
                {
                    return;
                }
            }

            // A fresh socket on each pass, because a ClientWebSocket can't connect twice; using
            // disposes it at the end of the iteration, including on continue.
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", $"Bearer {token}");

            // Needed to read the status code of a refused connection.
            ws.Options.CollectHttpResponseDetails = true;

            // The pings are what keep an idle caption connection alive.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);

            lock (gate)
            {
                socket = ws;
            }

            try
            {
                // The connect gets at most 15 seconds, or less if Stop's cancel fires first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                await ws.ConnectAsync(url, timeout.Token);
            }
            catch (Exception)
            {
                // The status code is available because CollectHttpResponseDetails is set; when no
                // response was received, it is not 401 or 403, so the loop retries.
                if (ws.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // This is sign-in's to fix.
                    lock (gate) { stopped = true; }
                    Denied?.Invoke("signed_out", "Please sign in again.");
                    return;
                }

                // Retry returns false only when stopping is cancelled, which happens only through
                // Stop.
                if (!await Retry(wait))
                {
                    return;
                }

                wait = TimeSpan.FromSeconds(Math.Min(15, wait.TotalSeconds * 2));
                continue;
            }

            wait = TimeSpan.FromSeconds(1);
            // Returns once the socket closes, fails, is aborted, or is cancelled by Stop.
            await Session(ws);
            // Any signing indication is cleared after every session, the last one included.
            Signing?.Invoke(false);

            lock (gate)
            {
                // A stop during the session ends the loop here, without raising Connection(false).
                if (stopped)
                {
                    return;
                }
            }

            Connection?.Invoke(false);
            if (!await Retry(wait))
            {
                return;
            }
        }
    }

    private async Task<bool> Retry(TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, stopping.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async Task Session(ClientWebSocket ws)
    {
        // A full outbox drops the oldest message.
        var box = Channel.CreateBounded<(WebSocketMessageType, byte[])>(new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

        var hello = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["cmd"] = "hello",
            ["show_offensive"] = showOffensive,
            ["version"] = version,
            ["app"] = "live-captions",
            ["os"] = os,
            ["model"] = model,
        });

        lock (gate)
        {
            // Words carry over across the reconnect. Worked carry: "a", done "b", current "c" become
            // carry "a b c".
            carry = Join(carry, done, current);
            done = current = "";

            // Queued before the box is published, so the server always hears this before anything
            // else.
            box.Writer.TryWrite((WebSocketMessageType.Text, Encoding.UTF8.GetBytes(hello)));

            // active is read in the same lock that publishes the new box. A SetActive racing this
            // either changed active before, and is replayed as start here, or posts into the new
            // box.
            if (active)
            {
                box.Writer.TryWrite((WebSocketMessageType.Text, Encoding.UTF8.GetBytes("{\"cmd\": \"start\"}")));
            }

            outbox = box;
        }

        Connection?.Invoke(true);

        // The sender is the channel's only reader. It ends when the box is completed, after
        // sending a normal close, or when a send fails or stopping cancels; its errors are
        // swallowed.
        var sender = Task.Run(async () =>
        {
            try
            {
                await foreach (var (type, data) in box.Reader.ReadAllAsync(stopping.Token))
                {
                    await ws.SendAsync(data, type, endOfMessage: true, stopping.Token);
                }

                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stopping.Token);
            }
            catch (Exception)
            {
            }
        });

        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            // Reading continues in CloseSent so that the server's reply can still arrive after the
            // sender has closed its output.
            while (ws.State is WebSocketState.Open or WebSocketState.CloseSent)
            {
                var result = await ws.ReceiveAsync(buffer, stopping.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                // Fragments are collected until EndOfMessage; binary messages are reassembled and
                // then discarded.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    Handle(Encoding.UTF8.GetString(message.ToArray()));
                }

                message.SetLength(0);
            }
        }
        catch (Exception)
        {
        }

        lock (gate)
        {
            // Cleared only if this is still the session's box. Completing it ends the sender, and
            // awaiting the sender keeps Run from disposing the socket mid-send.
            if (outbox == box)
            {
                outbox = null;
            }
        }

        box.Writer.TryComplete();
        await sender;
    }

    // --- the text, as it comes back -------------------------------------

    private void Handle(string text)
    {
        JsonDocument document;
        try
        {
            // Malformed JSON is ignored. Missing or non-string fields read as empty, flags read as
            // false unless they are true, and unknown types do nothing.
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return;
        }

        // Disposed once the message is handled, which returns its pooled buffers.
        using var _ = document;
        var obj = document.RootElement;

        string Str(string field) =>
            obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : "";

        bool Bool(string field) =>
            obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.True;

        switch (Str("type"))
        {
            case "text":
                lock (gate)
                {
                    // Both fields are replaced even when absent, so a text message without current
                    // clears it.
                    done = Str("done");
                    current = Str("current");
                }

                Report();
                break;
            case "signing":
                Signing?.Invoke(Bool("value"));
                break;
            case "connection":
                Connection?.Invoke(Bool("ok"));
                break;
            case "denied":
                lock (gate)
                {
                    // Stops reconnection only; the open session runs on until the server closes it
                    // or Stop cancels it.
                    stopped = true;
                }

                Denied?.Invoke(Str("reason"), Str("message"));
                break;
        }
    }
}
