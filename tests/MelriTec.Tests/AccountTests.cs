/*
 * Exercises Account against the test server that the shared "server" collection starts, reaching
 * it through the address in BRIRENIX_SERVER. It covers restoring with nothing saved, how each
 * refusal reason maps to a state, error texts returned for bad sign-in, sign-up and reset
 * requests, loading the terms, and the text given when no server answers. The last test points
 * that variable at a dead port and puts the fixture's address back in finally, so tests that run
 * after it still reach the server.
 */
using System.Net.Sockets;

namespace MelriTec.Tests;

/// <summary>The account against the stand-in server. Saving a session needs Windows' data
/// protection, so only the paths that keep none run here.</summary>
[Collection("server")]
public sealed class AccountTests(StubServer server)
{
    [Fact]
    public async Task RestoreWithNoSavedSession_IsSignedOut()
    {
        var account = new Account();
        // The module initializer sets the data folder to a fresh temporary folder, so there is no
        // saved session for Restore to find.
        await account.Restore();
        Assert.Equal(Account.Kind.SignedOut, account.Current.Kind);
    }

    [Fact]
    public void ARefusalChoosesWhereTheAccountStands()
    {
        var account = new Account();
        // Each Denied call replaces Current whatever it held, so every assertion depends only on
        // the call just before it.
        account.Denied("terms", "");
        Assert.Equal(Account.Kind.NeedsTerms, account.Current.Kind);
        account.Denied("unverified", "");
        Assert.Equal(Account.Kind.Unverified, account.Current.Kind);
        // For limit, the server's message is kept as the state's message.
        account.Denied("limit", "This account's captioning time is used up.");
        Assert.Equal(new Account.State(Account.Kind.Blocked, "This account's captioning time is used up."), account.Current);
        // An unknown reason still blocks, and with an empty message the state carries a default
        // text instead.
        account.Denied("something else", "");
        Assert.Equal(new Account.State(Account.Kind.Blocked, "Captions can't be used on this account right now."), account.Current);
        account.Denied("signed_out", "Please sign in again.");
        Assert.Equal(new Account.State(Account.Kind.SignedOut, "Please sign in again."), account.Current);
    }

    [Fact]
    public async Task RefusalsReturnTheServersError()
    {
        var account = new Account();
        // A string back means the request failed; ada exists with password secret-ada, so "wrong"
        // is refused.
        Assert.Equal("Wrong username or password.", await account.SignIn("ada", "wrong"));
        // The username ada is already taken, so the sign-up is refused.
        Assert.Equal("There's already an account with that username or email.",
            await account.SignUp("Ada", "ada@localhost", "ada", "long-enough"));
        // A fresh Account starts in Checking, and neither refusal moves it.
        Assert.Equal(Account.Kind.Checking, account.Current.Kind);
    }

    [Fact]
    public async Task ForgotPassword_SendsACodeForAKnownLogin_AndSaysWhenThereIsNone()
    {
        var account = new Account();
        // Null means the request went through; the server prints the reset code rather than
        // mailing it, and the lookup by email found bea.
        Assert.Null(await account.ForgotPassword("bea@localhost"));
        Assert.Single(server.Printed("Password reset code for bea"));
        Assert.Equal("There's no account with that username or email.", await account.ForgotPassword("nobody"));
    }

    [Fact]
    public async Task LoadTerms_ReturnsTheVersionAndBlocks()
    {
        // LoadTerms gives a nullable value, which is null when the server can't be reached.
        var terms = await new Account().LoadTerms();
        Assert.NotNull(terms);
        Assert.Equal("2026-1", terms.Value.Version);
        // The first block is a heading of kind "h"; paragraphs have kind "p".
        Assert.Equal(new Account.TermsBlock("h", "Terms of Use"), terms.Value.Blocks[0]);
        Assert.Contains(terms.Value.Blocks, block => block.Kind == "p");
    }

    [Fact]
    public async Task AnUnreachableServer_SaysSo()
    {
        // A port that was free a moment ago, so nothing answers on it.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Set after the fixture has set its own address, so only this test's Account sees the dead
        // port.
        Environment.SetEnvironmentVariable("BRIRENIX_SERVER", $"http://127.0.0.1:{port}/");
        try
        {
            var account = new Account();
            const string unreachable = "Couldn't reach the server. Check your internet connection and try again.";
            Assert.Equal(unreachable, await account.SignIn("ada", "secret-ada"));
            Assert.Equal(unreachable, await account.ForgotPassword("ada"));
            // LoadTerms reports the failure as null, not as text.
            Assert.Null(await account.LoadTerms());
        }
        finally { Environment.SetEnvironmentVariable("BRIRENIX_SERVER", server.Address.ToString()); }
    }
}
