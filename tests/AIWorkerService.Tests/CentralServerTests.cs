/*
 * End-to-end checks of the worker's local API against a central-server stub: each test starts the
 * stub, points a WorkerHost at it and drives the Admin client. The worker must enroll, shown by a
 * numeric workerId on the dashboard, before account calls, and several actions need a linked
 * account. Tests that probe the unlinked case wait for enrollment instead of calling LinkAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace AIWorkerService.Tests;

public sealed class CentralServerTests
{
    [Fact]
    public async Task Dashboard_shows_worker_catalogue_and_linked_account_state()
    {
        using var central = Stub.Central();
        using var host = new WorkerHost(central);
        await host.LinkAsync();

        var dashboard = await host.DashboardAsync();

        Assert.Equal(JsonValueKind.Number, dashboard.GetProperty("workerId").ValueKind);
        Assert.True(dashboard.GetProperty("hardware").GetProperty("logicalProcessorCount").GetInt32() > 0);
        // The three catalogue models must come back in this runtime order, each marked Compatible
        // on this machine.
        var models = dashboard.GetProperty("models").EnumerateArray().ToList();
        Assert.Equal(["Ollama", "LM Studio", "ComfyUI"], models.Select(model => model.GetProperty("localModel").GetProperty("runtimeName").GetString()));
        Assert.All(models, model => Assert.Equal("Compatible", model.GetProperty("compatibility").GetProperty("status").GetString()));
        Assert.Equal("Active", dashboard.GetProperty("schedule").GetProperty("status").GetString());
        Assert.True(dashboard.GetProperty("credits").GetProperty("tokenBalance").GetInt64() > 0);
        // No download or runtime has started yet, so the download is Idle and ComfyUI is not
        // running.
        Assert.Equal("Idle", dashboard.GetProperty("download").GetProperty("phase").GetString());
        Assert.Equal("1.0.0", dashboard.GetProperty("update").GetProperty("currentVersion").GetString());
        Assert.False(dashboard.GetProperty("runtimes").GetProperty("comfyUi").GetProperty("isRunning").GetBoolean());
    }

    [Fact]
    public async Task Account_is_linked_with_a_valid_key_only_and_unlinked()
    {
        // The extra arguments give the stub an account email, which the link response must echo
        // back.
        using var central = Stub.Central("--account-email", "owner@example.test");
        using var host = new WorkerHost(central);
        // Waits for enrollment only, so the link calls below start from an unlinked worker.
        await WorkerHost.Eventually(async () => (await host.DashboardAsync()).GetProperty("workerId").ValueKind == JsonValueKind.Number);

        var wrong = await host.Admin.PostAsJsonAsync("/local-api/account/link", new { apiKey = "guess" });
        var empty = await host.Admin.PostAsJsonAsync("/local-api/account/link", new { apiKey = "" });
        // Only the key the stub accepts links; a wrong or empty key is a 400, not a server error.
        var linked = await host.Admin.PostAsJsonAsync("/local-api/account/link", new { apiKey = "account-key" });

        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("owner@example.test", WorkerHost.Json(linked).GetProperty("linkedAccountEmail").GetString());
        var unlinked = WorkerHost.Json(await host.Admin.DeleteAsync("/local-api/account/link"));
        Assert.Equal(JsonValueKind.Null, unlinked.GetProperty("linkedClientId").ValueKind);
        // Once unlinked, saving a schedule is refused with 409, so schedule changes need a linked
        // account.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Admin.PutAsJsonAsync("/local-api/schedule", new { windows = Array.Empty<object>() })).StatusCode);
    }

    [Fact]
    public async Task Remote_tests_are_queued_at_the_server_and_checked_first()
    {
        using var central = Stub.Central();
        using var host = new WorkerHost(central);
        await WorkerHost.Eventually(async () => (await host.DashboardAsync()).GetProperty("workerId").ValueKind == JsonValueKind.Number);

        // Before linking, a remote test is refused with 409 rather than queued.
        var unlinked = await host.Admin.PostAsJsonAsync("/local-api/remote-tests", new { modelId = 3, prompt = "Hello" });
        Assert.Equal(HttpStatusCode.Conflict, unlinked.StatusCode);
        await host.LinkAsync();
        // After linking, model id 0, a blank prompt and a 20,001-character prompt are each
        // rejected as bad input.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Admin.PostAsJsonAsync("/local-api/remote-tests", new { modelId = 0, prompt = "Hello" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Admin.PostAsJsonAsync("/local-api/remote-tests", new { modelId = 3, prompt = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Admin.PostAsJsonAsync("/local-api/remote-tests", new { modelId = 3, prompt = new string('x', 20001) })).StatusCode);

        var queued = WorkerHost.Json(await host.Admin.PostAsJsonAsync("/local-api/remote-tests", new { modelId = 3, prompt = "Hello" }));
        // The request id returned on queuing is used to read the same request back from the
        // server.
        var read = WorkerHost.Json(await host.Admin.GetAsync($"/local-api/remote-tests/{queued.GetProperty("requestId").GetInt32()}"));

        Assert.Equal("Queued", queued.GetProperty("status").GetString());
        Assert.Equal(3, read.GetProperty("modelId").GetInt32());
    }

    [Fact]
    public async Task Schedule_and_its_exceptions_are_stored_at_the_server()
    {
        using var central = Stub.Central();
        using var host = new WorkerHost(central);
        await host.LinkAsync();

        var schedule = WorkerHost.Json(await host.Admin.PutAsJsonAsync("/local-api/schedule", new
        {
            windows = new[] { new { dayOfWeek = 1, startLocalTime = "22:00:00", endLocalTime = "06:00:00", timeZoneId = "UTC" } }
        }));
        var added = await host.Admin.PostAsJsonAsync("/local-api/schedule/exceptions", new { exceptionDate = "2026-12-25T00:00:00", isAvailable = false, reason = "Holiday" });
        // The exception id is taken from the dashboard because the add call's body is not read.
        var exception = (await host.DashboardAsync()).GetProperty("schedule").GetProperty("exceptions")[0];
        var deleted = await host.Admin.DeleteAsync($"/local-api/schedule/exceptions/{exception.GetProperty("workerScheduleExceptionId").GetInt32()}");

        Assert.Equal("22:00:00", schedule.GetProperty("windows")[0].GetProperty("startLocalTime").GetString());
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        Assert.Equal("Holiday", exception.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        // Deleting the only exception leaves the dashboard's list empty.
        Assert.Empty((await host.DashboardAsync()).GetProperty("schedule").GetProperty("exceptions").EnumerateArray());
    }

    [Fact]
    public async Task Worker_status_actions_change_the_status_at_the_server()
    {
        using var central = Stub.Central();
        using var host = new WorkerHost(central);
        await host.LinkAsync();

        // The actions run in this order, so each change starts from the previous status: Active to
        // Paused to Draining and back to Active.
        foreach (var (action, status) in new[] { ("pause", "Paused"), ("drain", "Draining"), ("resume", "Active") })
        {
            var response = await host.Admin.PostAsync($"/local-api/worker/{action}", null);
            // The action response echoes the lowercase action name, while the dashboard shows the
            // resulting status.
            Assert.Equal(action, WorkerHost.Json(response).GetProperty("status").GetString());
            Assert.Equal(status, (await host.DashboardAsync()).GetProperty("schedule").GetProperty("status").GetString());
        }

        // A capitalised action name gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Admin.PostAsync("/local-api/worker/Pause", null)).StatusCode);
    }
}
