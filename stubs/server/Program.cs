/*
 * A STAND-IN for the captions server, for trying and testing the app; it is not the real server.
 * It answers the app's account API (sign-in, sign-up, the emailed code, passwords, terms), tells of
 * a newer release when one is given at start, and runs a stand-in recognizer on the recognition
 * WebSocket. Accounts live in memory and are lost when it stops. Codes are printed on this console
 * instead of being mailed, and so is every text message the socket receives.
 *
 * Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:5080
 * Options: --user NAME:PASSWORD (an approved account that has yet to agree to the terms,
 * repeatable), --minutes-limit N (caption
 * minutes each account is given; "none" for no limit; 600 if not given), --release FILE (a JSON
 * file {"version", "notes", "changes": [{"version", "added", "changed", "fixed", "removed"}],
 * "file"} offered as the latest release, "file" being the installer that download sends).
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var accounts = new List<User>();
var sessions = new Dictionary<string, User>();
double? minutesLimit = 600;
JsonObject? release = null;
const string TermsVersion = "2026-1";
var terms = new JsonArray(
    Block("h", "Terms of Use"),
    Block("p", "This stand-in server is for trying the app. Accounts made here live only while it runs."),
    Block("h", "Your video"),
    Block("p", "Only the positions the tracker works out from your video reach the server. Your video stays on your PC."));

for (var i = 0; i + 1 < args.Length; i++)
{
    switch (args[i])
    {
        case "--user":
            var user = args[i + 1].Split(':', 2);
            accounts.Add(new User(user[0], $"{user[0]}@localhost", user[0], user.Length > 1 ? user[1] : "") { Status = "approved" });
            break;
        case "--minutes-limit":
            minutesLimit = args[i + 1] == "none" ? null : double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
            break;
        case "--release":
            release = JsonNode.Parse(File.ReadAllText(args[i + 1]))!.AsObject();
            break;
    }
}

var builder = WebApplication.CreateBuilder(args);
// Only the address it listens on, and what it prints itself, are shown of each request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/api/app/login", async (HttpRequest request) =>
{
    var body = await Body(request);
    var login = Str(body, "username");
    lock (accounts)
    {
        var user = Find(login);
        if (user is null || user.Password != Str(body, "password"))
            return Results.Json(new { ok = false, error = "Wrong username or password." }, statusCode: 401);
        return Results.Json(new
        {
            ok = true, token = NewSession(user), username = user.Username, email = user.Email,
            status = user.Status, needs_terms = user.AgreedTerms != TermsVersion,
        });
    }
});

app.MapPost("/api/app/logout", (HttpRequest request) =>
{
    lock (accounts) sessions.Remove(Token(request));
    return Results.Json(new { ok = true });
});

app.MapPost("/api/app/signup", async (HttpRequest request) =>
{
    var body = await Body(request);
    var (name, email, username, password) = (Str(body, "name"), Str(body, "email"), Str(body, "username"), Str(body, "password"));
    lock (accounts)
    {
        var error = name.Length == 0 || username.Length == 0 ? "Fill in your name and a username."
            : !email.Contains('@') ? "That email address doesn't look right."
            : Weak(password) ?? (
                !(body.TryGetProperty("agree", out var agree) && agree.ValueKind == JsonValueKind.True) ? "Agree to the Terms of Use to sign up."
                : Find(username) is not null || Find(email) is not null ? "There's already an account with that username or email."
                : null);
        if (error is not null) return Results.Json(new { ok = false, error });
        var user = new User(name, email, username, password) { AgreedTerms = TermsVersion };
        accounts.Add(user);
        SendCode(user);
        return Results.Json(new { ok = true, token = NewSession(user), username });
    }
});

app.MapPost("/api/app/signup/verify", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (accounts)
    {
        if (Session(request) is not { } user) return SignedOut();
        if (user.Status != "unverified") return Results.Json(new { ok = true, status = user.Status });
        if (user.Code != Str(body, "code")) return Results.Json(new { ok = false, error = "That code isn't right." });
        user.Status = "pending";
        user.Code = null;
        return Results.Json(new { ok = true, status = user.Status });
    }
});

app.MapPost("/api/app/signup/resend", (HttpRequest request) =>
{
    lock (accounts)
    {
        if (Session(request) is not { } user) return SignedOut();
        if (user.Status != "unverified") return Results.Json(new { ok = false, error = "Your email address is already verified." });
        SendCode(user);
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/api/app/password/forgot", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (accounts)
    {
        if (Find(Str(body, "login")) is not { } user)
            return Results.Json(new { ok = false, error = "There's no account with that username or email." });
        user.ResetCode = NewCode();
        Console.WriteLine($"Password reset code for {user.Username} <{user.Email}>: {user.ResetCode}");
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/api/app/password/reset", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (accounts)
    {
        if (Find(Str(body, "login")) is not { ResetCode: { } code } user || code != Str(body, "code"))
            return Results.Json(new { ok = false, error = "That code isn't right." });
        if (Weak(Str(body, "password")) is { } weak) return Results.Json(new { ok = false, error = weak });
        user.Password = Str(body, "password");
        user.ResetCode = null;
        // The old sessions end with the old password.
        foreach (var token in sessions.Where(s => s.Value == user).Select(s => s.Key).ToList()) sessions.Remove(token);
        return Results.Json(new { ok = true, username = user.Username });
    }
});

app.MapPost("/api/app/password/change", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (accounts)
    {
        if (Session(request) is not { } user) return SignedOut();
        if (user.Password != Str(body, "current")) return Results.Json(new { ok = false, error = "Your current password isn't right." });
        if (Weak(Str(body, "password")) is { } weak) return Results.Json(new { ok = false, error = weak });
        user.Password = Str(body, "password");
        return Results.Json(new { ok = true });
    }
});

app.MapGet("/api/app/terms", () => Results.Json(new { version = TermsVersion, blocks = terms }));

app.MapPost("/api/app/terms/agree", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (accounts)
    {
        if (Session(request) is not { } user) return SignedOut();
        if (Str(body, "version") != TermsVersion)
            return Results.Json(new { ok = false, reason = "changed", error = "The Terms of Use have changed. Read them again." });
        user.AgreedTerms = TermsVersion;
        return Results.Json(new { ok = true, username = user.Username });
    }
});

app.MapGet("/api/app/account", (HttpRequest request) =>
{
    lock (accounts)
    {
        if (Session(request) is not { } user) return SignedOut();
        // A verified account is approved at the account check after the one that found it pending.
        if (user.Status == "pending" && user.PendingChecks++ > 0) user.Status = "approved";
        if (Refusal(user) is { } reason) return Results.Json(new { reason, error = RefusalText(reason) }, statusCode: 403);
        var reply = new JsonObject
        {
            ["username"] = user.Username, ["minutes_limit"] = minutesLimit, ["minutes_used"] = Math.Round(user.MinutesUsed, 2),
        };
        if (release is not null)
        {
            reply["latest"] = new JsonObject
            {
                ["app"] = "live-captions", ["platform"] = "windows",
                ["version"] = release["version"]?.DeepClone(), ["notes"] = release["notes"]?.DeepClone(),
            };
            reply["changes"] = release["changes"]?.DeepClone();
        }
        return Results.Json(reply);
    }
});

app.MapGet("/api/app/download", (HttpRequest request) =>
{
    lock (accounts)
        if (Session(request) is null) return SignedOut();
    return release?["file"]?.GetValue<string>() is { } file && File.Exists(file)
        ? Results.File(Path.GetFullPath(file), "application/octet-stream")
        : Results.NotFound();
});

app.Map("/api/app/recognize", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    User? user;
    lock (accounts) user = Session(context.Request);
    if (user is null) { context.Response.StatusCode = 401; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await Recognize(socket, user, context.RequestAborted);
});

app.Run();

// -- The account helpers --------------------------------------------------

static JsonObject Block(string type, string text) => new() { ["type"] = type, ["text"] = text };

static async Task<JsonElement> Body(HttpRequest request)
{
    try { return (await JsonDocument.ParseAsync(request.Body)).RootElement; }
    catch (JsonException) { return JsonDocument.Parse("{}").RootElement; }
}

static string Str(JsonElement obj, string key) =>
    obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

static string Token(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";

static IResult SignedOut() =>
    Results.Json(new { ok = false, reason = "signed_out", error = "Please sign in again." }, statusCode: 401);

// What is wrong with a new password, or null.
static string? Weak(string password) => password.Length < 8 ? "Use a password of at least 8 characters." : null;

static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

static string Join(string a, string b) => a.Length == 0 ? b : b.Length == 0 ? a : a + " " + b;

User? Find(string login) => accounts.FirstOrDefault(u =>
    login.Length > 0 && (u.Username.Equals(login, StringComparison.OrdinalIgnoreCase) || u.Email.Equals(login, StringComparison.OrdinalIgnoreCase)));

User? Session(HttpRequest request) => sessions.GetValueOrDefault(Token(request));

string NewSession(User user)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    sessions[token] = user;
    return token;
}

void SendCode(User user)
{
    user.Code = NewCode();
    Console.WriteLine($"Verification code for {user.Username} <{user.Email}>: {user.Code}");
}

// Why the account can't use captions now, as the reason the app reads, or null.
string? Refusal(User user) =>
    user.Status is "unverified" or "pending" ? user.Status
    : user.AgreedTerms != TermsVersion ? "terms"
    : user.MinutesUsed >= minutesLimit ? "limit"
    : null;

// The words for a refusal, the same on the account check and the recognition socket.
string RefusalText(string reason) =>
    reason == "limit" ? "This account's captioning time is used up." : "Captions can't be used on this account right now.";

// -- The stand-in recognizer ------------------------------------------------

// Reads the link's commands and tracker results and answers with text made from them: each result
// in which the tracker saw something becomes the word for where it lay in the frame (up, middle or
// down), and a new word is added whenever that changes. "end" settles the words so far.
async Task Recognize(WebSocket socket, User user, CancellationToken cancel)
{
    Console.WriteLine($"recognize {user.Username}: connected");
    string done = "", current = "", last = "";
    bool hello = false, signing = false;
    DateTime? activeSince = null;

    Task Send(object message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, cancel);
    Task SendText() => Send(new { type = "text", done, current });
    async Task Signing(bool on)
    {
        if (signing == on) return;
        signing = on;
        await Send(new { type = "signing", value = on });
    }
    void Count()
    {
        if (activeSince is { } since) lock (accounts) user.MinutesUsed += (DateTime.UtcNow - since).TotalMinutes;
        activeSince = null;
    }
    async Task<bool> Refused()
    {
        string? reason;
        lock (accounts) reason = Refusal(user);
        if (reason is null) return false;
        await Send(new
        {
            type = "denied", reason,
            message = RefusalText(reason),
        });
        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, cancel);
        return true;
    }

    try
    {
        if (await Refused()) return;
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancel);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var data = message.ToArray();
            message.SetLength(0);

            if (result.MessageType == WebSocketMessageType.Text)
            {
                var text = Encoding.UTF8.GetString(data);
                Console.WriteLine($"recognize {user.Username}: {text}");
                string command;
                try { command = Str(JsonDocument.Parse(text).RootElement, "cmd"); }
                catch (JsonException) { continue; }
                // Nothing counts before the hello says which app and tracker model speak.
                if (command == "hello") { hello = true; continue; }
                if (!hello) continue;
                switch (command)
                {
                    case "start":
                        if (await Refused()) return;
                        activeSince ??= DateTime.UtcNow;
                        break;
                    case "stop":
                        Count();
                        await Signing(false);
                        break;
                    case "end":
                        done = Join(done, current);
                        current = last = "";
                        await SendText();
                        await Signing(false);
                        break;
                    case "clear":
                        done = current = last = "";
                        await SendText();
                        break;
                }
                continue;
            }

            // 'L', the time, the flags, then 52 points of 5 floats (x, y, z, visibility, presence).
            if (!hello || activeSince is null || data.Length != 10 + 52 * 5 * 4 || data[0] != 'L') continue;
            if ((data[9] & 1) == 0) { await Signing(false); continue; }
            double weight = 0, sum = 0;
            for (var point = 0; point < 52; point++)
            {
                var visibility = BitConverter.ToSingle(data, 10 + (point * 5 + 3) * 4);
                sum += BitConverter.ToSingle(data, 10 + (point * 5 + 1) * 4) * visibility;
                weight += visibility;
            }
            if (weight <= 0) continue;
            var y = sum / weight;
            var word = y < 1 / 3.0 ? "up" : y < 2 / 3.0 ? "middle" : "down";
            await Signing(true);
            if (word == last) continue;
            last = word;
            current = Join(current, word);
            await SendText();
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    finally
    {
        Count();
        Console.WriteLine($"recognize {user.Username}: closed");
    }
}

/// <summary>An account, as the stand-in keeps it in memory.</summary>
sealed class User(string name, string email, string username, string password)
{
    public string Name { get; } = name;
    public string Email { get; } = email;
    public string Username { get; } = username;
    public string Password { get; set; } = password;
    /// <summary>unverified, then pending, then approved.</summary>
    public string Status { get; set; } = "unverified";
    public int PendingChecks { get; set; }
    public string? Code { get; set; }
    public string? ResetCode { get; set; }
    public string AgreedTerms { get; set; } = "";
    public double MinutesUsed { get; set; }
}
