/*
 * Checks the worker's local API without a central server: health, version, the header guard on
 * non-read calls, settings that survive a restart, and terms acceptance. Write calls go through
 * Admin, while CreateClient gives a plain client used for a read and for the guard test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;

namespace AIWorkerService.Tests;

public sealed class LocalApiTests
{
    [Fact]
    public async Task Health_answers_healthy()
    {
        using var host = new WorkerHost();
        var response = await host.Admin.GetAsync("/healthz");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Healthy", WorkerHost.Json(response).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Version_is_the_built_assemblys()
    {
        using var host = new WorkerHost();
        // The expected value comes from the same assembly attribute the worker is built with.
        var expected = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

        var body = WorkerHost.Json(await host.CreateClient().GetAsync("/local-api/version"));

        Assert.Equal(expected, body.GetProperty("informationalVersion").GetString());
        // Version is the informational version without its '+' suffix, and build reads unknown.
        Assert.Equal(expected.Split('+')[0], body.GetProperty("version").GetString());
        Assert.Equal("unknown", body.GetProperty("build").GetString());
    }

    [Fact]
    public async Task Non_read_calls_without_the_local_ui_header_are_refused_before_any_handler()
    {
        using var host = new WorkerHost();
        // A plain client lacks the local UI header, so this POST must be refused.
        var response = await host.CreateClient().PostAsJsonAsync("/local-api/terms/accept", new { accepted = true, version = "v1" });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // No settings.json means the request was stopped before the terms handler could save
        // anything.
        Assert.False(File.Exists(Path.Combine(host.StateDirectory, "settings.json")));
    }

    [Fact]
    public async Task Settings_are_saved_kept_across_a_restart_and_checked()
    {
        var modelDirectory = Path.Combine(Path.GetTempPath(), "aiworker-models");
        string stateDirectory;
        using (var host = new WorkerHost())
        {
            stateDirectory = host.StateDirectory;
            // Saves a valid directory with a 20 GB storage limit and 1 GB kept free.
            var saved = await host.Admin.PutAsJsonAsync("/local-api/settings", new { modelDirectory, maximumStorageGb = 20, preserveFreeSpaceGb = 1 });
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            Assert.Equal(20, WorkerHost.Json(saved).GetProperty("maximumStorageGb").GetDecimal());

            // A blank model directory and a zero storage limit are each rejected with 400.
            var empty = await host.Admin.PutAsJsonAsync("/local-api/settings", new { modelDirectory = " ", maximumStorageGb = 20 });
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            var noStorage = await host.Admin.PutAsJsonAsync("/local-api/settings", new { modelDirectory, maximumStorageGb = 0 });
            Assert.Equal(HttpStatusCode.BadRequest, noStorage.StatusCode);
            // Start with Windows is applied first, and cannot be on this system.
            var startup = await host.Admin.PutAsJsonAsync("/local-api/settings", new { modelDirectory = "/elsewhere", maximumStorageGb = 5, startWithWindows = true });
            Assert.Equal(OperatingSystem.IsWindows() ? HttpStatusCode.OK : HttpStatusCode.BadRequest, startup.StatusCode);
        }

        // A new host on the same state directory must read back the first saved directory and the
        // 20 GB limit.
        using var restarted = new WorkerHost(stateDirectory: stateDirectory);
        var settings = (await restarted.DashboardAsync()).GetProperty("settings");
        Assert.Equal(modelDirectory, settings.GetProperty("modelDirectory").GetString());
        Assert.Equal(20, settings.GetProperty("maximumStorageGb").GetDecimal());
    }

    [Fact]
    public async Task Terms_acceptance_is_recorded_and_a_decline_refused()
    {
        using var host = new WorkerHost();
        // Declining, and accepting with an empty version, are both 400; only a real acceptance is
        // stored.
        var declined = await host.Admin.PostAsJsonAsync("/local-api/terms/accept", new { accepted = false, version = "2026-12" });
        var noVersion = await host.Admin.PostAsJsonAsync("/local-api/terms/accept", new { accepted = true, version = "" });
        var accepted = await host.Admin.PostAsJsonAsync("/local-api/terms/accept", new { accepted = true, version = "2026-12" });

        Assert.Equal(HttpStatusCode.BadRequest, declined.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noVersion.StatusCode);
        var settings = WorkerHost.Json(accepted);
        Assert.Equal("2026-12", settings.GetProperty("acceptedTermsVersion").GetString());
        // The worker stamps the acceptance time, so it must fall within a minute of now.
        Assert.True(DateTimeOffset.UtcNow - settings.GetProperty("termsAcceptedAt").GetDateTimeOffset() < TimeSpan.FromMinutes(1));
    }
}
