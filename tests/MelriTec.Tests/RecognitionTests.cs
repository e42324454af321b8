/*
 * Drives RecognitionLink against the test server's WebSocket endpoint, using tokens that the
 * fixture gets by logging in or signing up. Each test checks two things: the events the link
 * raises, and the lines the server prints about the messages it received. Watched wraps a link and
 * records its Text, Connection and Denied events. At builds tracker frames whose height the server
 * turns into words. The tests cover the hello and start commands, committing words, keeping words
 * across a reconnect, clearing, both kinds of refusal, and that the hello stays first while
 * commands are posted during connecting.
 */
using System.Diagnostics;
using System.Text.Json;
using MelriTec.Engine;

namespace MelriTec.Tests;

/// <summary>The recognition link against the stand-in server's socket.</summary>
[Collection("server")]
public sealed class RecognitionTests(StubServer server)
{
    /// <summary>A tracker result in which every point lies at height y of the frame.</summary>
    private static byte[] At(float y)
    {
        // There are 52 points of 5 floats each, at 4 bytes a float, which makes 1040 bytes.
        var floats = new byte[52 * 5 * 4];
        for (var point = 0; point < 52; point++)
        {
            // Writes the second float of each point; for example, point 2 writes at (2 * 5 + 1) *
            // 4 = byte 44.
            BitConverter.TryWriteBytes(floats.AsSpan((point * 5 + 1) * 4), y);
            // The fourth float of each point is set to 1, and the other three floats stay 0.
            BitConverter.TryWriteBytes(floats.AsSpan((point * 5 + 3) * 4), 1f);
        }
        return floats;
    }

    /// <summary>A link as the app makes one, with what it raises.</summary>
    private sealed class Watched
    {
        public readonly RecognitionLink Link;
        /// <summary>
        /// Holds (full, committed) pairs in the order the link raised them.
        /// </summary>
        public readonly List<(string Full, string Committed)> Texts = [];
        /// <summary>
        /// Holds one entry per Connection event; a true entry is a connection that succeeded.
        /// </summary>
        public readonly List<bool> Connections = [];
        public readonly List<(string Reason, string Message)> Denials = [];

        public Watched(Uri url, string token, bool showOffensive = false)
        {
            // The version, OS and model strings given here are checked back in the hello the
            // server prints.
            Link = new RecognitionLink(url, token, showOffensive, "1.2.3", "Windows 11 (build 22631)", "landmarks-52x5");
            // The handlers lock the lists because the test thread reads them while the link raises
            // events.
            Link.Text += (full, committed) => { lock (Texts) Texts.Add((full, committed)); };
            Link.Connection += ok => { lock (Connections) Connections.Add(ok); };
            Link.Denied += (reason, message) => { lock (Denials) Denials.Add((reason, message)); };
        }

        /// <summary>
        /// Gives (null, null) before any text has arrived.
        /// </summary>
        public (string, string) LastText { get { lock (Texts) return Texts.Count > 0 ? Texts[^1] : default; } }
        /// <summary>
        /// Counts only the true entries, so failed attempts don't count as connections.
        /// </summary>
        public int Connected { get { lock (Connections) return Connections.Count(ok => ok); } }
    }

    [Fact]
    public async Task Captions_HelloThenStart_ResultsComeBackAsText_EndCommitsThem()
    {
        var watched = new Watched(server.Socket, await server.Login("ada", "secret-ada"), showOffensive: true);
        // Activated before Start, so the start command goes out as the second message, right after
        // the hello.
        watched.Link.SetActive(true);
        watched.Link.Start();
        await StubServer.Eventually(() => watched.Connected == 1, "the connection");

        // The server reads frames at heights 0.1 and 0.9 as the words up and down.
        watched.Link.Send(0.1, 1, At(0.1f));
        watched.Link.Send(0.2, 1, At(0.9f));
        await StubServer.Eventually(() => watched.LastText == ("up down", ""), "the words");
        // End commits what has been recognised, so the committed text catches up with the full
        // text.
        watched.Link.End();
        await StubServer.Eventually(() => watched.LastText == ("up down", "up down"), "the committed words");
        watched.Link.Stop();

        // Only this test opens a socket as ada, so ada's first JSON line is the hello and the
        // second is start.
        var received = server.Printed("recognize ada: {");
        // Drops the prefix so that only the JSON remains to be parsed.
        var hello = JsonDocument.Parse(received[0]["recognize ada: ".Length..]).RootElement;
        Assert.Equal("hello", hello.GetProperty("cmd").GetString());
        Assert.True(hello.GetProperty("show_offensive").GetBoolean());
        Assert.Equal("1.2.3", hello.GetProperty("version").GetString());
        Assert.Equal("Windows 11 (build 22631)", hello.GetProperty("os").GetString());
        Assert.Equal("landmarks-52x5", hello.GetProperty("model").GetString());
        Assert.Contains("\"start\"", received[1]);
    }

    [Fact]
    public async Task WordsBeforeAReconnectAreKept_AndClearEmptiesThem()
    {
        var watched = new Watched(server.Socket, await server.Login("bea", "secret-bea"));
        watched.Link.Start();
        await StubServer.Eventually(() => watched.Connected == 1, "the connection");
        // Set after connecting, so start goes to the open session rather than into the hello.
        watched.Link.SetActive(true);
        watched.Link.Send(0.1, 1, At(0.5f));
        await StubServer.Eventually(() => watched.LastText == ("middle", ""), "the first word");

        // Forces a new connection, which shows as a second true Connection event.
        watched.Link.Reconnect();
        await StubServer.Eventually(() => watched.Connected == 2, "the new connection");
        watched.Link.Send(0.2, 1, At(0.1f));
        // The word from before the reconnect is carried over as committed text, and the new word
        // is appended after it.
        await StubServer.Eventually(() => watched.LastText == ("middle up", "middle"), "the word after reconnecting");

        // Clear empties the text at once, since the next line checks it without waiting, and then
        // sends clear to the server.
        watched.Link.Clear();
        Assert.Equal(("", ""), watched.LastText);
        await StubServer.Eventually(() => server.Printed("recognize bea: {\"cmd\": \"clear\"}").Count == 1, "the server's clear");
        watched.Link.Stop();
    }

    [Fact]
    public async Task ADeniedMessageRaisesDenied_AndTheLinkDoesNotConnectAgain()
    {
        // A new sign-up hasn't verified its email, so the server refuses the socket with reason
        // unverified.
        var watched = new Watched(server.Socket, await server.SignUp("cy"));
        watched.Link.Start();
        await StubServer.Eventually(() => watched.Denials.Count == 1, "the refusal");
        Assert.Equal("unverified", watched.Denials[0].Reason);

        // Past the one second after which a dropped link connects again.
        await Task.Delay(1500);
        // A single connected line shows that the link made no second attempt after the refusal.
        Assert.Single(server.Printed("recognize cy: connected"));
        watched.Link.Stop();
    }

    [Fact]
    public async Task ARefusedConnectionRaisesDeniedSignedOut()
    {
        // An unknown token makes the server refuse the connection itself, which the link reports
        // as signed_out.
        var watched = new Watched(server.Socket, "not-a-session");
        watched.Link.Start();
        await StubServer.Eventually(() => watched.Denials.Count == 1, "the refusal");
        Assert.Equal("signed_out", watched.Denials[0].Reason);
        // Any Connection events raised here are false, since Connected counts only the true ones.
        Assert.Equal(0, watched.Connected);
    }

    [Fact]
    public async Task TheHelloGoesFirst_EvenWithCommandsPostedWhileTheLinkConnects()
    {
        // One token serves all rounds, and each round uses a fresh link.
        var token = await server.Login("dee", "secret-dee");
        // Round 0 posts nothing and only warms the link up. In the others, another thread ends a
        // sentence every 200 µs until the link is connected: far more often than the tracker sends
        // results, yet too seldom to fill the outbox before the hello goes out.
        for (var round = 0; round < 15; round++)
        {
            var watched = new Watched(server.Socket, token);
            var racing = round > 0;
            var posting = new Thread(() =>
            {
                while (racing && watched.Connected == 0)
                {
                    watched.Link.End();
                    // With a Stopwatch.Frequency of 10,000,000, the spin waits 2,000 ticks (200
                    // µs), a finer step than sleeping gives.
                    var due = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 5_000;
                    while (Stopwatch.GetTimestamp() < due) { }
                }
            }) { IsBackground = true };
            posting.Start();
            watched.Link.Start();
            await StubServer.Eventually(() => watched.Connected == 1, "the connection");
            // The loop ends once the link has connected, so Join returns soon after.
            posting.Join();
            watched.Link.Stop();
            // dee's close lines build up over the rounds, so round r waits for r + 1 of them.
            await StubServer.Eventually(() => server.Printed("recognize dee: closed").Count == round + 1, "the close");
            var lines = server.Printed("recognize dee: ");
            // The line right after the last connected line must be the hello, not an end posted by
            // the racing thread.
            Assert.Contains("\"hello\"", lines[lines.FindLastIndex(line => line.EndsWith(": connected")) + 1]);
        }
    }
}
