/*
 * Starts the stand-in captions server from stubs/server on a free loopback port for the tests
 * that talk to it, and keeps what it prints (the codes it would mail, the socket's messages). The
 * app's data folder goes to a temporary folder of its own before any test runs.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriTec.Tests;

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<StubServer>;

public sealed class StubServer : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = [];
    private readonly HttpClient http = new();

    public Uri Address { get; }
    public Uri Socket => new UriBuilder(Address) { Scheme = "ws", Path = "api/app/recognize" }.Uri;

    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("BRIRENIX_DATA_FOLDER", Directory.CreateTempSubdirectory("melritec-tests-").FullName);

    public StubServer()
    {
        var dll = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StubServer").Value!;
        process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { dll, "--urls", "http://127.0.0.1:0", "--user", "ada:secret-ada", "--user", "bea:secret-bea", "--user", "dee:secret-dee" },
                RedirectStandardOutput = true, UseShellExecute = false,
            },
        };
        var listening = new TaskCompletionSource<Uri>();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not { } line) return;
            lock (lines) lines.Add(line);
            if (line.Trim().StartsWith("Now listening on: ")) listening.TrySetResult(new Uri(line.Trim()["Now listening on: ".Length..] + "/"));
        };
        process.Start();
        process.BeginOutputReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("The stand-in server didn't start.");
        Address = listening.Task.Result;
        Environment.SetEnvironmentVariable("BRIRENIX_SERVER", Address.ToString());
    }

    /// <summary>The lines printed so far that contain the text.</summary>
    public List<string> Printed(string text)
    {
        lock (lines) return lines.Where(l => l.Contains(text)).ToList();
    }

    /// <summary>A session token for an account that has agreed to the terms.</summary>
    public async Task<string> Login(string username, string password)
    {
        var reply = await http.PostAsJsonAsync(new Uri(Address, "api/app/login"), new { username, password });
        var token = (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
        using var agree = new HttpRequestMessage(HttpMethod.Post, new Uri(Address, "api/app/terms/agree"))
        {
            Headers = { Authorization = new("Bearer", token) }, Content = JsonContent.Create(new { version = "2026-1" }),
        };
        (await http.SendAsync(agree)).EnsureSuccessStatusCode();
        return token;
    }

    /// <summary>A session token for a new account that hasn't verified its email address.</summary>
    public async Task<string> SignUp(string username)
    {
        var reply = await http.PostAsJsonAsync(new Uri(Address, "api/app/signup"),
            new { name = username, email = username + "@example.org", username, password = "password-1", agree = true });
        return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    /// <summary>Waits up to ten seconds for the condition.</summary>
    public static async Task Eventually(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Waited in vain for " + what);
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}
