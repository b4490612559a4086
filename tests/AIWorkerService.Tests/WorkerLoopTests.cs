/*
 * End-to-end tests run the real worker against stub servers and check enrollment, heartbeats,
 * pausing, restarts and failures through the local API, while a unit test checks
 * AvailabilityScheduler directly. RunRemoteTestAsync queues a remote test, and WaitForStatusAsync
 * polls that request until it reaches the wanted status. Because the tests wait on a background
 * loop, they rely on WorkerHost.Eventually and fixed delays rather than immediate results.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AIWorkerService.Contracts;
using AIWorkerService.Services;

namespace AIWorkerService.Tests;

public sealed class WorkerLoopTests
{
    [Fact]
    public async Task Worker_enrolls_once_heartbeats_and_completes_remote_tests_only_while_not_paused()
    {
        using var central = Stub.Central();
        // The expected reply text for model 1 comes from this stub, which reports tinyllama as
        // installed.
        using var ollama = Stub.Start("ollama.py", "--port", "{port}", "--installed", "tinyllama");
        var settings = new Dictionary<string, string?> { ["Ollama:BaseUrl"] = ollama.Url };
        // Declared outside the using block so they outlive the first host and can be checked
        // against the restarted one.
        int workerId;
        string stateDirectory;
        using (var host = new WorkerHost(central, settings))
        {
            stateDirectory = host.StateDirectory;
            await host.LinkAsync();
            await WorkerHost.Eventually(async () =>
                (await host.DashboardAsync()).GetProperty("workerState").GetProperty("lastHeartbeatAt").ValueKind == JsonValueKind.String);
            workerId = (await host.DashboardAsync()).GetProperty("workerId").GetInt32();

            var completed = await RunRemoteTestAsync(host, 1, "Hello worker", "Completed");
            Assert.Equal("tinyllama heard 2 words: Hello worker", completed.GetProperty("response").GetProperty("content").GetString());

            await host.Admin.PostAsync("/local-api/worker/pause", null);
            await WorkerHost.Eventually(async () =>
                (await host.DashboardAsync()).GetProperty("workerState").GetProperty("phase").GetString() == "Paused");
            // Queued while paused, so with one-second polling about three polls pass during the
            // next delay without picking it up.
            var queued = WorkerHost.Json(await host.Admin.PostAsJsonAsync("/local-api/remote-tests", new { modelId = 1, prompt = "Later" }));
            await Task.Delay(3000);
            var held = WorkerHost.Json(await host.Admin.GetAsync($"/local-api/remote-tests/{queued.GetProperty("requestId").GetInt32()}"));
            Assert.Equal("Queued", held.GetProperty("status").GetString());

            await host.Admin.PostAsync("/local-api/worker/resume", null);
            await WaitForStatusAsync(host, queued.GetProperty("requestId").GetInt32(), "Completed");
        }

        // Same central stub and same state directory, so the worker should reload its saved
        // identity rather than enroll again.
        using var restarted = new WorkerHost(central, settings, stateDirectory);
        // 1.5 seconds is longer than one poll interval, which gives the loop time to start before
        // the dashboard is read.
        await Task.Delay(1500);
        Assert.Equal(workerId, (await restarted.DashboardAsync()).GetProperty("workerId").GetInt32());
    }

    [Fact]
    public async Task Assignment_for_a_model_of_no_runtime_fails_with_the_error()
    {
        using var central = Stub.Central();
        using var host = new WorkerHost(central);
        await host.LinkAsync();

        // The failure text is returned inside responseJson, not in a separate field.
        var failed = await RunRemoteTestAsync(host, 4, "A lighthouse", "Failed");

        Assert.Contains("'ComfyUI' is not configured", failed.GetProperty("responseJson").GetString());
    }

    [Fact]
    public async Task Enrollment_without_a_key_shows_the_error_in_the_worker_state()
    {
        // Without a central stub, the enrollment key is empty and the API URL is the unused port,
        // so enrollment records its error in lastError.
        using var host = new WorkerHost();

        await WorkerHost.Eventually(async () =>
            (await host.DashboardAsync()).GetProperty("workerState").GetProperty("lastError").GetString()?.Contains("EnrollmentKey") == true);
    }

    [Fact]
    public void Availability_follows_windows_exceptions_validity_zones_and_status()
    {
        var scheduler = new AvailabilityScheduler();
        // Midnight UTC on a Monday, which matches DayOfWeek = 1 in the windows below.
        var monday = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
        WorkerScheduleWindow Night() => new()
        {
            DayOfWeek = 1, StartLocalTime = TimeSpan.FromHours(22), EndLocalTime = TimeSpan.FromHours(6), IsEnabled = true, TimeZoneId = "UTC"
        };
        // Wraps at most one window and one exception in an Active schedule and discards the reason
        // returned through the out parameter.
        bool At(DateTime utc, WorkerScheduleWindow? window = null, WorkerScheduleException? exception = null, string status = "Active")
            => scheduler.IsAvailable(new WorkerScheduleResponse
            {
                Status = status,
                Windows = window is null ? [] : [window],
                Exceptions = exception is null ? [] : [exception]
            }, utc, out _);

        // Monday's window from 22:00 to 06:00 runs into Tuesday morning, not Monday's; its end is
        // exclusive.
        Assert.True(At(monday.AddHours(23.5), Night()));
        // 05:59 on Tuesday is still inside Monday's overnight window.
        Assert.True(At(monday.AddDays(1).AddHours(5).AddMinutes(59), Night()));
        // Monday 05:00 is outside because only Monday's window exists, and it begins at 22:00.
        Assert.False(At(monday.AddHours(5), Night()));
        Assert.False(At(monday.AddDays(1).AddHours(6), Night()));
        Assert.False(At(monday.AddHours(12), Night()));
        // With no windows and Active status, the worker counts as available.
        Assert.True(At(monday.AddHours(12)));
        Assert.False(scheduler.IsAvailable(null, monday, out _));
        Assert.False(At(monday.AddHours(23.5), Night(), status: "Paused"));
        Assert.False(At(monday.AddHours(23.5), Night(), status: "Draining"));

        var unknownZone = Night();
        unknownZone.TimeZoneId = "Nowhere/Unknown";
        // A time zone id that cannot be resolved makes the window unavailable.
        Assert.False(At(monday.AddHours(23.5), unknownZone));
        var notYetValid = Night();
        // Valid only from Tuesday, so Monday's night window does not apply.
        notYetValid.ValidFrom = monday.AddDays(1);
        Assert.False(At(monday.AddHours(23.5), notYetValid));
        var expired = Night();
        expired.ValidUntil = monday.AddDays(-1);
        Assert.False(At(monday.AddHours(23.5), expired));
        var endsMonday = Night();
        endsMonday.ValidUntil = monday;
        // Valid until Monday still lets Monday's window run into Tuesday 03:00, so validity is
        // judged on the window's start day.
        Assert.True(At(monday.AddDays(1).AddHours(3), endsMonday));

        // An unavailable exception on Monday cancels that day's night window.
        var closed = new WorkerScheduleException { ExceptionDate = monday, IsAvailable = false };
        Assert.False(At(monday.AddHours(23.5), Night(), closed));
        var opened = new WorkerScheduleException
        {
            ExceptionDate = monday.AddDays(2), IsAvailable = true, StartLocalTime = TimeSpan.FromHours(9), EndLocalTime = TimeSpan.FromHours(17)
        };
        // The Wednesday exception opens 09:00 to 17:00 even though no Wednesday window exists, so
        // 10:00 is available and 18:00 is not.
        Assert.True(At(monday.AddDays(2).AddHours(10), Night(), opened));
        Assert.False(At(monday.AddDays(2).AddHours(18), Night(), opened));
    }

    private static async Task<JsonElement> RunRemoteTestAsync(WorkerHost host, int modelId, string prompt, string status)
    {
        var queued = WorkerHost.Json(await host.Admin.PostAsJsonAsync("/local-api/remote-tests", new { modelId, prompt }));
        return await WaitForStatusAsync(host, queued.GetProperty("requestId").GetInt32(), status);
    }

    private static async Task<JsonElement> WaitForStatusAsync(WorkerHost host, int requestId, string status)
    {
        // Captured by the lambda, so the body from the last poll, the one that met the status, is
        // returned.
        JsonElement test = default;
        await WorkerHost.Eventually(async () =>
        {
            test = WorkerHost.Json(await host.Admin.GetAsync($"/local-api/remote-tests/{requestId}"));
            return test.GetProperty("status").GetString() == status;
        });
        return test;
    }
}
