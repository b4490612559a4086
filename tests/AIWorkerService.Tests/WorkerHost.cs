/*
 * Runs Python stub servers from the stubs directory on free loopback ports and hosts the real
 * program in-process through WebApplicationFactory, with in-memory settings that point its central
 * API and runtime URLs at those stubs or at an unused port. Stub.Start launches python3, blocks
 * until the script's first output line reports "listening", and Dispose kills the whole process
 * tree. WorkerHost fills its settings before creating its first client, because creating the
 * client builds the server and runs ConfigureWebHost. Tests then drive the worker through the
 * Admin client and poll with Eventually until the background loop has caught up.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

// The program keeps its worker identity in a process-wide static, so hosts must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIWorkerService.Tests;

/// <summary>
/// One stand-in from stubs/, started with python3 on a free loopback port.
/// </summary>
public sealed class Stub : IDisposable
{
    /// <summary>
    /// Owned by this instance, which kills and releases it in Dispose.
    /// </summary>
    private readonly Process _process;

    private Stub(Process process, int port)
    {
        _process = process;
        Port = port;
    }

    public static string StubsDirectory { get; } = FindStubsDirectory();

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}/";

    /// <summary>
    /// Starts stubs/{script}; "{port}" in the arguments becomes the chosen port.
    /// </summary>
    public static Stub Start(string script, params string[] arguments)
    {
        // The port is released before the script binds it, and the script learns the number only
        // through the "{port}" placeholder.
        var port = FreePort();
        // Standard output must be redirected so its first line can serve as the ready signal, and
        // .NET allows redirection only when UseShellExecute is false.
        var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        startInfo.ArgumentList.Add(Path.Combine(StubsDirectory, script));
        foreach (var argument in arguments)
        {
            // With port 5123, the argument "{port}" becomes "5123"; arguments without the
            // placeholder pass through unchanged.
            startInfo.ArgumentList.Add(argument.Replace("{port}", port.ToString()));
        }

        var process = Process.Start(startInfo)!;
        // Blocks for at most 15 seconds; WaitAsync throws a TimeoutException if the script prints
        // nothing in that time.
        var line = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
        Assert.Contains("listening", line);
        return new Stub(process, port);
    }

    /// <summary>
    /// These enrollment and account keys match the ones WorkerHost and LinkAsync send; any extra
    /// arguments are appended after them.
    /// </summary>
    public static Stub Central(params string[] extra) =>
        Start("central_api.py", ["--port", "{port}", "--enrollment-key", "enroll-key", "--account-key", "account-key", .. extra]);

    public static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free port, and disposing the listener frees it
        // again for the caller.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // Killing the whole tree also ends any child processes the script started, and waiting for
        // exit lets the port and handles go before the next test.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }

    private static string FindStubsDirectory()
    {
        // Walks upward from the test output directory, and the nearest ancestor that contains a
        // stubs folder wins.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            {
                return Path.Combine(directory.FullName, "stubs");
            }
        }

        throw new DirectoryNotFoundException("stubs/ was not found above the test directory.");
    }
}

/// <summary>
/// The real program, as Program.cs joins it, with its own state directory and settings that point
/// at the stand-ins. Unset runtimes point at a closed loopback port.
/// </summary>
public sealed class WorkerHost : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings;

    public WorkerHost(Stub? central = null, Dictionary<string, string?>? settings = null, string? stateDirectory = null)
    {
        // A single unused port serves all four runtimes and, when no central stub is given, the
        // API as well.
        var closed = $"http://127.0.0.1:{Stub.FreePort()}/";
        // A caller-supplied directory lets a second host reuse the first host's saved state, as
        // the restart test does.
        StateDirectory = stateDirectory ?? Directory.CreateTempSubdirectory("aiworker-").FullName;
        _settings = new()
        {
            ["WorkerState:StateDirectory"] = StateDirectory,
            ["Agent:ApiBaseUrl"] = central?.Url ?? closed,
            ["Agent:EnrollmentKey"] = central is null ? "" : "enroll-key",
            ["Agent:PollIntervalSeconds"] = "1",
            ["Agent:HeartbeatIntervalSeconds"] = "1",
            ["Ollama:BaseUrl"] = closed,
            ["LlamaCpp:BaseUrl"] = closed,
            ["LmStudio:BaseUrl"] = closed,
            ["ComfyUi:BaseUrl"] = closed
        };
        // Caller settings replace the defaults key by key, and a null value is stored as given.
        foreach (var (key, value) in settings ?? [])
        {
            _settings[key] = value;
        }

        // CreateClient builds the server, so _settings must be complete at this point.
        Admin = CreateClient();
        Admin.DefaultRequestHeaders.Add("X-Local-UI", "AIWorkerService");
    }

    public string StateDirectory { get; }

    /// <summary>
    /// A client that sends the local UI header.
    /// </summary>
    public HttpClient Admin { get; }

    public static JsonElement Json(HttpResponseMessage response)
        => JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;

    public async Task<JsonElement> DashboardAsync() => Json(await Admin.GetAsync("/local-api/dashboard"));

    /// <summary>
    /// Waits until the worker loop has enrolled, then links the stand-in's account.
    /// </summary>
    public async Task LinkAsync()
    {
        await Eventually(async () => (await DashboardAsync()).GetProperty("workerId").ValueKind == JsonValueKind.Number);
        var response = await Admin.PostAsJsonAsync("/local-api/account/link", new { apiKey = "account-key" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 20)
    {
        // The condition is checked before any delay, so an already-true condition returns at once;
        // with the default 20 seconds and 200 ms pauses, that is roughly 100 polls.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition did not become true in time.");
            await Task.Delay(200);
        }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(_settings));
}
