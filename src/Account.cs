/*
 * Keeps the app's account state in step with the captions server and tells the window through
 * events. Each public action posts JSON through the shared client, reads the reply with the
 * tolerant Str and Bool helpers, and ends in Set or Denied, which choose the next Kind. The
 * encrypted session token lives in its own file and is read again on every use of Token. Entering
 * Pending starts a single background poller that calls Restore every 30 seconds until the account
 * leaves Pending or is signed out.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MelriTec;

/// <summary>Manages the signed-in account (log in, sign up, verification,
/// passwords and terms), talking to the server's app API. The window follows
/// every change through <see cref="Changed" />; with no internet the account
/// keeps whatever state it had.</summary>
internal sealed class Account {
    /// <summary>Where the account stands.</summary>
    public enum Kind {
        /// <summary>Still asking, when first starting.</summary>
        Checking,

        /// <summary>Signed out, e.g. first use, after the password has changed,
        /// or after signing out.</summary>
        SignedOut,

        /// <summary>Signed in and allowed to use the app.</summary>
        SignedIn,

        /// <summary>New terms the person has to agree to first.</summary>
        NeedsTerms,

        /// <summary>Turned away by the server for any other reason.</summary>
        Blocked,

        /// <summary>Signed in, but with an account whose email address hasn't
        /// been verified.</summary>
        Unverified,

        /// <summary>Signed up, but waiting for the account to be given
        /// the app.</summary>
        Pending,

        /// <summary>Allowed to use the app without a plan of its own.</summary>
        Free,
    }

    /// <summary>Where the account stands and what to say about it.</summary>
    public readonly record struct State(Kind Kind, string Text = "");

    /// <summary>One block of the terms.</summary>
    public sealed record TermsBlock(string Kind, string Text);

    /// <summary>Caption minutes the account is being given, or
    /// <see langword="null" /> when the plan has no limit.</summary>
    public double? MinutesLimit { get; private set; }

    /// <summary>Caption minutes the account has used of the allowance.</summary>
    public double MinutesUsed { get; private set; }

    /// <summary>Caption minutes the account has left, or <see langword="null" /> when
    /// the plan has no limit.</summary>
    public double? MinutesLeft =>
        MinutesLimit is { } limit ? Math.Max(0, limit - MinutesUsed) : null;

    /// <summary>Where the account stands right now.</summary>
    public State Current { get; private set; } = new(Kind.Checking);

    /// <summary>Raised whenever <see cref="Current" /> changes.</summary>
    public event Action? Changed;

    /// <summary>Raised when a pending account becomes allowed to use the app,
    /// on the app's own interface thread.</summary>
    public event Action? Approved;

    /// <summary>Whether the app is allowed to use the account.</summary>
    public bool IsSignedIn => Current.Kind == Kind.SignedIn;

    /// <summary>Takes the state on for a test.</summary>
    internal void Stage(Kind kind, string text = "", double? limit = 720, double used = 0) {
        // Limit and usage are written before Current, so a Changed handler already sees the staged
        // minutes; unlike Set, this always raises Changed and never starts the approval poller.
        MinutesLimit = limit; MinutesUsed = used;
        Current = new State(kind, text);
        Changed?.Invoke();
    }

    /// <summary>The name on the account.</summary>
    public string Username => Settings.Current.Username;

    /// <summary>The email address the account has put on it.</summary>
    public string Email => Settings.Current.Email;

    /// <summary>Moves to another state, telling the window when that's a change.</summary>
    private void Set(Kind kind, string text = "") {
        // State is a record struct, so equality compares both Kind and Text; for example,
        // Set(Pending) twice in a row changes nothing the second time.
        var next = new State(kind, text);
        if (next == Current) return;
        Current = next;
        // The poller starts before Changed fires, and WaitForApproval ignores the call if one is
        // already running.
        if (kind == Kind.Pending) WaitForApproval();
        Changed?.Invoke();
    }

    // -- The session ----------------------------------------------------

    /// <summary>Where the account's session is saved, next to the settings.</summary>
    private static string TokenFile => Path.Combine(AppInfo.DataFolder, "account.dat");

    /// <summary>
    /// One client serves every request; a request that runs past 20 seconds fails with
    /// TaskCanceledException, which the callers treat like having no connection.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The session's token for the account, or <see langword="null" />
    /// when there isn't one. Its own file, so the settings never carry it.</summary>
    public static string? Token {
        // Decryption is bound to the current Windows user, and any failure here (no file,
        // unreadable or foreign data) reads as no session.
        get { try { return System.Text.Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(TokenFile), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
              catch { return null; } }
        // Assigning null removes the file; a file that can't be deleted is left where it is.
        private set { if (value is null) { try { File.Delete(TokenFile); }
                          catch (IOException) { } return; }
            // Overwrites any earlier session with the new token, encrypted for the current user.
            File.WriteAllBytes(TokenFile,
                System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(value), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
    }

    /// <summary>Looks at the saved session and works out where the account
    /// stands. No session: <see cref="Kind.SignedOut"/>. Otherwise the
    /// server's answer: signed in, or whatever <see cref="Denied"/> makes of
    /// its refusal. With no internet it goes on believing the session,
    /// <see cref="Kind.SignedIn"/>, when still checking or signed in; any
    /// other state stays as it was.</summary>
    public async Task Restore() {
        // The token is read once, so the whole check uses the same session.
        var token = Token;
        if (token is null) { Set(Kind.SignedOut); return; }

        var request = new HttpRequestMessage(HttpMethod.Get,
            Url($"api/app/account?version={AppInfo.Version}&app=live-captions&platform=windows"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try {
            using var response = await http.SendAsync(request);
            var body = await Json(response);
            // Both conditions are needed: a 200 reply without a username falls through to the
            // refusal path below.
            if (response.StatusCode == HttpStatusCode.OK && Str(body, "username") is { Length: > 0 } name) {
                Settings.Current.Username = name;
                Settings.Current.Save();
                // A missing or non-numeric minutes_limit, JSON null included, means no limit; a
                // missing minutes_used counts as 0.
                MinutesLimit = body.TryGetProperty("minutes_limit", out var lim) && lim.ValueKind == JsonValueKind.Number ? lim.GetDouble() : null;
                MinutesUsed = body.TryGetProperty("minutes_used", out var used) && used.ValueKind == JsonValueKind.Number ? used.GetDouble() : 0;
                Set(Kind.SignedIn, name);
                Changed?.Invoke();
                return;
            }
            var reason = Str(body, "reason");
            // A refusal with no reason is treated as signed_out, so Denied deletes the saved
            // token; for example, a 401 with an empty body signs the person out.
            Denied(reason is { Length: > 0 } ? reason : "signed_out", Str(body, "error"));
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
            // Only transport failures and timeouts land here; the last known username stands in,
            // because the server couldn't be asked. A pending, blocked, unverified or terms state
            // stays, so the approval poller keeps waiting.
            if (Current.Kind is Kind.Checking or Kind.SignedIn) Set(Kind.SignedIn, Username);
        }
    }

    /// <summary>Signs in to the account with a username or email address and
    /// its password, keeping the session for next time. Returns what's
    /// wrong when that doesn't work, or <see langword="null" /> when
    /// signing in worked.</summary>
    public async Task<string?> SignIn(string username, string password) {
        // Declared outside the try so the reply can be read once the transport errors are out of
        // the way.
        JsonElement body;
        try {
            using var response = await http.PostAsJsonAsync(Url("api/app/login"),
                new { username, password, device = AppInfo.ComputerName,
                      version = AppInfo.Version, app = "live-captions", platform = "windows" });
            body = await Json(response);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return "Couldn't reach the server. Check your internet connection and try again."; }
        // Success needs both "ok": true and a non-empty token; otherwise the server's own error
        // text is preferred to the generic message.
        if (!(Bool(body, "ok") && Str(body, "token") is { Length: > 0 } token))
            return Str(body, "error") is { Length: > 0 } error ? error : "Signing in didn't work. Please try again.";

        // The session is saved before the status is read, so unverified and pending accounts keep
        // it for Verify, ResendCode and the approval poller.
        Token = token;
        // The server's username wins, because the person may have signed in with an email address.
        var name = Str(body, "username") is { Length: > 0 } u ? u : username;
        Settings.Current.Username = name;
        if (Str(body, "email") is { Length: > 0 } email) Settings.Current.Email = email;
        Settings.Current.Save();
        // The status is checked before needs_terms; for example, a pending account that also needs
        // terms becomes Pending.
        switch (Str(body, "status")) {
            case "unverified": Set(Kind.Unverified, Email); break;
            case "pending": Set(Kind.Pending); break;
            default: Set(Bool(body, "needs_terms") ? Kind.NeedsTerms : Kind.SignedIn, name); break;
        }
        // A signed-in account asks once through Restore for its minutes, as Verify does.
        if (IsSignedIn) await Restore();
        return null;
    }

    /// <summary>Creates a new account for the app, with its own username,
    /// and signs in to it; the account then has to verify its email address.
    /// Agreement to the terms is stated with the request. Returns what's
    /// wrong when that doesn't work, or <see langword="null" /> when
    /// signing up worked.</summary>
    public async Task<string?> SignUp(string name, string email, string username, string password) {
        // Sent without a session, since none exists yet; agree is always true, so the form must
        // have collected the agreement first.
        var (body, failure) = await Post("api/app/signup", new {
            name, email, username, password, agree = true,
            device = AppInfo.ComputerName, version = AppInfo.Version, app = "live-captions", platform = "windows" }, authorized: false);
        if (failure is not null) return failure;
        if (!(Bool(body, "ok") && Str(body, "token") is { Length: > 0 } token))
            return Str(body, "error") is { Length: > 0 } error ? error : "That didn't work. Please try again.";
        Token = token;
        Settings.Current.Username = Str(body, "username") is { Length: > 0 } sent ? sent : username;
        // The email typed in is kept, because the reply isn't expected to echo it.
        Settings.Current.Email = email;
        Settings.Current.Save();
        Set(Kind.Unverified, email);
        return null;
    }

    /// <summary>Confirms the account's email address with the code the
    /// server sent to it.</summary>
    public async Task<string?> Verify(string code) {
        // Sent with the session saved by SignUp or SignIn.
        var (body, failure) = await Post("api/app/signup/verify", new { code });
        if (failure is not null) return failure;
        if (!Bool(body, "ok")) {
            // A lost session signs out and returns null, so the caller sees no error but the state
            // is now SignedOut.
            if (Str(body, "reason") == "signed_out") { SignOut(); return null; }
            return Str(body, "error") is { Length: > 0 } error ? error : "That didn't work. Please try again."; }
        // An approved account is signed in, then goes through Restore to load its name and minutes;
        // any other outcome becomes Pending, which starts the poller.
        if (Str(body, "status") == "approved") { Set(Kind.SignedIn, Username); await Restore(); } else Set(Kind.Pending);
        return null;
    }

    /// <summary>Asks the server for a new code for the account's email
    /// address. Returns what's wrong when that doesn't work, or
    /// <see langword="null" /> when a new one was sent.</summary>
    public async Task<string?> ResendCode() {
        var (body, failure) = await Post("api/app/signup/resend", new { });
        if (failure is not null) return failure;
        return Bool(body, "ok") ? null
            : Str(body, "error") is { Length: > 0 } e ? e : "That didn't work. Please try again.";
    }

    /// <summary>Asks the server for a reset code to be sent to the email
    /// address of the account. Returns what's wrong when that doesn't work,
    /// or <see langword="null" /> when a code was sent.</summary>
    public async Task<string?> ForgotPassword(string login) {
        // The login can be a username or an email address; it is sent without a session.
        var (body, failure) = await Post("api/app/password/forgot",
            new { login, app = "live-captions" }, authorized: false);
        if (failure is not null) return failure;
        return Bool(body, "ok") ? null
            : Str(body, "error") is { Length: > 0 } e ? e : "That didn't work. Please try again.";
    }

    /// <summary>Sends the reset code and the new password to the server and
    /// signs in to the account with it. Returns what's wrong when
    /// that doesn't work (signing in included), or
    /// <see langword="null"/> when the account is signed back in again.</summary>
    public async Task<string?> ResetPassword(string login, string code, string password) {
        var (body, failure) = await Post("api/app/password/reset",
            new { login, code, password }, authorized: false);
        if (failure is not null) return failure;
        if (!Bool(body, "ok"))
            return Str(body, "error") is { Length: > 0 } e ? e : "That didn't work. Please try again.";
        // The username from the reply is preferred over the typed login, and SignIn's result
        // becomes this method's result, so a failed sign-in after a successful reset still comes
        // back as an error.
        return await SignIn(Str(body, "username") is { Length: > 0 } u ? u : login, password);
    }

    /// <summary>Asks the server to change the signed-in account's
    /// password. Returns what's wrong when that doesn't work, or
    /// <see langword="null"/> when the password has been changed; the account
    /// stays signed in with the session it has.</summary>
    public async Task<string?> ChangePassword(string current, string password) {
        var (body, failure) = await Post("api/app/password/change", new { current, password });
        if (failure is not null) return failure;
        if (Bool(body, "ok")) return null;
        // A lost session signs out, and the server's error text is still returned to show.
        if (Str(body, "reason") == "signed_out") SignOut();
        return Str(body, "error") is { Length: > 0 } e ? e : "That didn't work. Please try again.";
    }

    /// <summary>The account's terms, or <see langword="null" /> when they
    /// can't be reached.</summary>
    public async Task<(string Version, List<TermsBlock> Blocks)?> LoadTerms() {
        // Any failure, including a missing blocks or version property, comes back as null.
        try {
            var body = await Json(await http.GetAsync(Url("api/app/terms")));
            var blocks = body.GetProperty("blocks").EnumerateArray()
                .Select(block => new TermsBlock(Str(block, "type") is { Length: > 0 } kind ? kind : "p",
                    Str(block, "text")))
                .ToList();
            return (body.GetProperty("version").GetString()!, blocks);
        } catch { return null; }
    }

    /// <summary>Sends the person's agreement to the server. Returns what's
    /// wrong when that doesn't work, or <see langword="null" /> when
    /// the terms have been agreed to.</summary>
    public async Task<string?> AgreeToTerms(string version) {
        // With no session there is nothing to agree with, so the state drops to SignedOut and no
        // error is returned.
        if (Token is null) { Set(Kind.SignedOut); return null; }

        var (body, failure) = await Post("api/app/terms/agree", new { version });
        if (failure is not null) return failure;
        if (!Bool(body, "ok")) {
            var reason = Str(body, "reason");
            // A reason other than "changed" goes to Denied and changes the state; "changed" or no
            // reason returns the error text and leaves the state alone.
            if (reason is { Length: > 0 } and not "changed") { Denied(reason, Str(body, "error")); return null; }
            return Str(body, "error") is { Length: > 0 } error ? error : "That didn't work. Please try again.";
        }
        Set(Kind.SignedIn, Str(body, "username") is { Length: > 0 } name ? name : Username);
        await Restore();
        return null;
    }

    /// <summary>Signs out: ends the session with the server and forgets it.
    /// The username and email address stay among the settings.</summary>
    public void SignOut() {
        var token = Token;
        if (token is not null) {
            var request = new HttpRequestMessage(HttpMethod.Post, Url("api/app/logout"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The logout request isn't awaited, so signing out locally never waits on the network
            // or depends on it succeeding.
            _ = http.SendAsync(request).ContinueWith(_ => { });
        }
        Token = null;
        // Stops any approval poller so it can't bring back a signed-out account.
        waiting?.Cancel();
        waiting = null;
        Set(Kind.SignedOut);
    }

    /// <summary>Records a refusal from the server, whatever 
    /// request it came with.</summary>
    public void Denied(string reason, string message) {
        switch (reason) {
            // Only these two reasons delete the token; terms, unverified and pending keep the
            // session so the person can carry on.
            case "signed_out" or "declined": Token = null; Set(Kind.SignedOut, message); break;
            case "terms": Set(Kind.NeedsTerms, Username); break;
            case "unverified": Set(Kind.Unverified, Email); break;
            case "pending": Set(Kind.Pending); break;
            // Any other reason blocks with the server's message, or the built-in text when that is
            // empty.
            default: Set(Kind.Blocked, message.Length > 0 ? message : "Captions can't be used on this account right now."); break;
        }
    }

    // -- Asking until an account is given the app ----------------------

    /// <summary>Waiting with a new account for the server to give it the app.</summary>
    private CancellationTokenSource? waiting;

    /// <summary>Asks the server about the account every 30 seconds while it
    /// waits to be given the app, announcing it on the interface thread once
    /// it has been; stops when the account is no longer pending or
    /// <see cref="SignOut"/> cancels <see cref="waiting"/>.</summary>
    private void WaitForApproval() {
        // Only one poller runs at a time.
        if (waiting is not null) return;
        var cts = waiting = new CancellationTokenSource();
        // Captured on the thread that called Set, so Restore and Approved run there too, not on
        // the pool thread.
        var ui = SynchronizationContext.Current;
        _ = Task.Run(async () => {
            while (!cts.Token.IsCancellationRequested) {
                // Cancelling during the delay ends the loop at once.
                try { await Task.Delay(TimeSpan.FromSeconds(30), cts.Token); }
                catch (OperationCanceledException) { break; }
                // Bridges the Restore posted to the interface thread back to this loop; the result
                // is true once the account is no longer Pending.
                var done = new TaskCompletionSource<bool>();
                if (ui is null) Restore().ContinueWith(_ => done.SetResult(Current.Kind != Kind.Pending));
                else ui.Post(_ => Restore().ContinueWith(_ => done.SetResult(Current.Kind != Kind.Pending)), null);
                // Still pending: wait another 30 seconds.
                if (!await done.Task) continue;
                // Approved fires only when Restore ended signed in, not when it ended blocked or
                // signed out, and only when there is an interface context.
                if (IsSignedIn && ui is not null) ui.Post(_ => Approved?.Invoke(), null);
                break;
            }
            // The field is cleared only if it still holds this poller's source, so a newer poller
            // started after SignOut isn't forgotten.
            if (ReferenceEquals(waiting, cts)) waiting = null;
        });
    }

    /// <summary>A path on the captions server.</summary>
    private static Uri Url(string path) => new(AppInfo.Server, path);

    /// <summary>Sends a POST, with the saved session when authorized. A
    /// transport failure becomes the failure; any answer comes back for the
    /// caller to read.</summary>
    private static async Task<(JsonElement Body, string? Failure)> Post(
        string path, object? body, bool authorized = true) {
        var request = new HttpRequestMessage(HttpMethod.Post, Url(path)) {
            Content = JsonContent.Create(body) };
        // With no saved session the request goes out without an Authorization header.
        if (authorized && Token is { } token) request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
        try {
            using var response = await http.SendAsync(request);
            var parsed = await Json(response);
            // Error status codes aren't failures here; callers read "ok" and "error" from the
            // body.
            return (parsed, null);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return (default, "Couldn't reach the server. Check your internet connection and try again."); }
    }

    /// <summary>A response's body, or an empty object when it isn't
    /// JSON.</summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) {
        // A body that isn't JSON becomes an empty object, so the property reads fall back to their
        // defaults.
        try { return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement; }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement; }
    }

    /// <summary>The text of a string property, or "".</summary>
    private static string Str(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>Whether a boolean property is true.</summary>
    private static bool Bool(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) &&
            value.ValueKind == JsonValueKind.True;
}
