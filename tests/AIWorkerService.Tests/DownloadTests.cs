/*
 * Checks model-artifact and update downloads, both through the worker's local API against a
 * central-server stub serving random files and directly against ArtifactDownloadManager with a
 * recording HTTP handler. Files are compared with their source by SHA-256. DownloadAsync starts a
 * download and polls the manager's snapshot until it is no longer active, while WaitForPhaseAsync
 * polls an API path until a given phase appears.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using AIWorkerService.Configuration;
using AIWorkerService.Contracts;
using AIWorkerService.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Tests;

public sealed class DownloadTests
{
    [Fact]
    public async Task Llama_cpp_model_download_lands_with_the_approved_hash()
    {
        var artifact = CreateFile("tiny-model.gguf", 4_000_000);
        using var central = Stub.Central("--artifact", artifact);
        using var host = new WorkerHost(central);
        await WorkerHost.Eventually(async () => (await host.DashboardAsync()).GetProperty("workerId").ValueKind == JsonValueKind.Number);
        // Enrolled but not linked, the worker answers a download request with 502.
        Assert.Equal(HttpStatusCode.BadGateway, (await host.Admin.PostAsync("/local-api/models/2/download", null)).StatusCode);
        await host.LinkAsync();

        Assert.Equal(HttpStatusCode.Accepted, (await host.Admin.PostAsync("/local-api/models/2/download", null)).StatusCode);
        // A second request while the first runs is a 409; model 4 is refused as a bad request and
        // the unknown id 99 is not found.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Admin.PostAsync("/local-api/models/2/download", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Admin.PostAsync("/local-api/models/4/download", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Admin.PostAsync("/local-api/models/99/download", null)).StatusCode);
        await WaitForPhaseAsync(host, "/local-api/downloads/current", "Installed");

        // Artifacts install under models in the state directory, keeping the artifact's file name.
        var installed = Path.Combine(host.StateDirectory, "models", "tiny-model.gguf");
        Assert.Equal(Sha256(artifact), Sha256(installed));
    }

    [Fact]
    public async Task Running_download_is_cancelled_and_nothing_running_is_a_conflict()
    {
        using var central = Stub.Central("--artifact", CreateFile("big-model.gguf", 8_000_000));
        using var host = new WorkerHost(central);
        await host.LinkAsync();
        // Cancel with no download running is a 409.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Admin.PostAsync("/local-api/downloads/current/cancel", null)).StatusCode);

        await host.Admin.PostAsync("/local-api/models/2/download", null);
        // Cancel is sent only after the download is seen running, so it hits an active transfer.
        await WaitForPhaseAsync(host, "/local-api/downloads/current", "Downloading");
        Assert.Equal(HttpStatusCode.Accepted, (await host.Admin.PostAsync("/local-api/downloads/current/cancel", null)).StatusCode);
        await WaitForPhaseAsync(host, "/local-api/downloads/current", "Cancelled");
    }

    [Fact]
    public async Task Update_is_found_downloaded_verified_and_cancelled()
    {
        var release = CreateFile("worker-99.zip", 6_000_000);
        using var central = Stub.Central("--release", release, "--release-version", "99.0.0");
        using var host = new WorkerHost(central);
        await host.LinkAsync();
        // Downloading before a check has found a release is a 409.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Admin.PostAsync("/local-api/updates/download", null)).StatusCode);

        var check = WorkerHost.Json(await host.Admin.PostAsync("/local-api/updates/check", null));
        Assert.Equal("99.0.0", check.GetProperty("available").GetProperty("version").GetString());
        await host.Admin.PostAsync("/local-api/updates/download", null);
        // Cancelling right after starting moves the update to Cancelled; a second cancel finds
        // nothing to stop and is a 409.
        Assert.Equal(HttpStatusCode.Accepted, (await host.Admin.PostAsync("/local-api/updates/download/cancel", null)).StatusCode);
        await WaitForPhaseAsync(host, "/local-api/dashboard", "Cancelled");
        Assert.Equal(HttpStatusCode.Conflict, (await host.Admin.PostAsync("/local-api/updates/download/cancel", null)).StatusCode);

        // A fresh download after the cancel completes, and the zip lands under updates with the
        // release's hash.
        await host.Admin.PostAsync("/local-api/updates/download", null);
        await WaitForPhaseAsync(host, "/local-api/dashboard", "Downloaded");
        Assert.Equal(Sha256(release), Sha256(Path.Combine(host.StateDirectory, "updates", "worker-99.zip")));

        // With no release on the stub, the check reports UpToDate.
        using var noRelease = Stub.Central();
        using var current = new WorkerHost(noRelease);
        await current.LinkAsync();
        Assert.Equal("UpToDate", WorkerHost.Json(await current.Admin.PostAsync("/local-api/updates/check", null)).GetProperty("phase").GetString());
    }

    [Fact]
    public async Task Artifact_download_resumes_a_partial_file_and_refuses_bad_tickets_and_hashes()
    {
        var artifact = CreateFile("resume.gguf", 1_500_000);
        using var central = Stub.Central("--artifact", artifact);
        // This test drives the download manager directly: it enrolls with the enrollment key and
        // fetches a ticket for model 2 from the stub.
        var api = new AgentApiClient(new HttpClient { BaseAddress = new Uri(central.Url) }, Options.Create(new AgentOptions { EnrollmentKey = "enroll-key" }));
        var identity = await api.EnrollAsync(new EnrollWorkerRequest { OperatingSystem = "test" }, CancellationToken.None);
        var ticket = await api.GetArtifactDownloadTicketAsync(identity, 2, CancellationToken.None);
        var recorder = new RangeRecorder();
        // A private container with its own temp state directory, so the model directory here is
        // separate from any WorkerHost.
        var services = new ServiceCollection().AddLogging()
            .AddSingleton(new LocalUserSettingsStore(Options.Create(new WorkerStateOptions { StateDirectory = Directory.CreateTempSubdirectory().FullName })))
            .AddSingleton<ArtifactDownloadManager>();
        // The recorder sits in the named client's handler chain and sees each artifact request it
        // sends.
        services.AddHttpClient("ArtifactDownloads").AddHttpMessageHandler(() => recorder);
        using var provider = services.BuildServiceProvider();
        var manager = provider.GetRequiredService<ArtifactDownloadManager>();
        var models = (await provider.GetRequiredService<LocalUserSettingsStore>().LoadAsync(CancellationToken.None)).ModelDirectory;
        Directory.CreateDirectory(models);
        // Seeds a partial file holding the first 500,000 bytes, which the next download must
        // continue.
        File.WriteAllBytes(Path.Combine(models, "resume.gguf.partial"), File.ReadAllBytes(artifact)[..500_000]);

        Assert.Equal("Installed", (await DownloadAsync(manager, ticket)).GetProperty("phase").GetString());
        // Exactly one request so far, asking for bytes from 500,000 on: the partial was resumed,
        // not fetched again.
        Assert.Equal(500_000, recorder.Ranges.Single()!.Ranges.Single().From);
        Assert.Equal(Sha256(artifact), Sha256(Path.Combine(models, "resume.gguf")));

        // Each variant below changes one ticket field: a hash that is not hex, a plain-HTTP URL,
        // and a hash that does not match, which must end Failed with a mismatch error.
        var badHash = await DownloadAsync(manager, ticket with { Sha256 = new string('g', 64) });
        Assert.Contains("incomplete", badHash.GetProperty("error").GetString());
        var plainHttp = await DownloadAsync(manager, ticket with { DownloadUrl = "http://models.example/resume.gguf" });
        Assert.Contains("HTTPS", plainHttp.GetProperty("error").GetString());
        var mismatch = await DownloadAsync(manager, ticket with { Sha256 = new string('0', 64) });
        Assert.Equal("Failed", mismatch.GetProperty("phase").GetString());
        Assert.Contains("SHA-256 does not match", mismatch.GetProperty("error").GetString());

        // A full-size partial of other bytes fails the hash once; the retry fetches the file again.
        File.WriteAllBytes(Path.Combine(models, "resume.gguf.partial"), new byte[1_500_000]);
        Assert.Equal("Failed", (await DownloadAsync(manager, ticket)).GetProperty("phase").GetString());
        Assert.Equal("Installed", (await DownloadAsync(manager, ticket)).GetProperty("phase").GetString());
    }

    private static async Task<JsonElement> DownloadAsync(ArtifactDownloadManager manager, ArtifactDownloadTicket ticket)
    {
        // The ticket provider ignores its argument and hands back the given ticket, so each call
        // uses that ticket as passed.
        manager.StartDownload(ticket.ModelId, ticket.ModelKey, _ => Task.FromResult(ticket));
        JsonElement snapshot = default;
        // Polls until the snapshot, serialised with web (camelCase) names, is no longer active,
        // then returns that last snapshot.
        await WorkerHost.Eventually(() =>
        {
            snapshot = JsonSerializer.SerializeToElement(manager.Snapshot(), JsonSerializerOptions.Web);
            return Task.FromResult(!snapshot.GetProperty("isActive").GetBoolean());
        });
        return snapshot;
    }

    private static async Task WaitForPhaseAsync(WorkerHost host, string path, string phase)
        => await WorkerHost.Eventually(async () =>
        {
            var body = WorkerHost.Json(await host.Admin.GetAsync(path));
            // The dashboard nests the update phase under update, while download paths carry phase
            // at the top level.
            return (body.TryGetProperty("update", out var update) ? update : body).GetProperty("phase").GetString() == phase;
        });

    private static string CreateFile(string name, int length)
    {
        // Each file gets its own temp subdirectory so names cannot clash, and random bytes give it
        // a distinct hash.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(length));
        return path;
    }

    /// <summary>
    /// Uppercase hex of the whole file's SHA-256, used only to compare two files.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private sealed class RangeRecorder : DelegatingHandler
    {
        public List<System.Net.Http.Headers.RangeHeaderValue?> Ranges { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Records the Range header, null when absent, before passing the request on.
            Ranges.Add(request.Headers.Range);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
