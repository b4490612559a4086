/*
 * Registers the worker's local admin HTTP API under /local-api on the given WebApplication. Each
 * handler gets its services by injection, passes the work to them, and turns specific exception
 * types into 400, 404, 409 or 502 responses; any other exception leaves the handler uncaught.
 * Handlers that act on the remote service first get an identity from
 * LocalDashboardService.RequireIdentityAsync and pass it to AgentApiClient. Artifact and update
 * downloads are only started here and answered with 202 plus a snapshot, and their progress is
 * read from the polling endpoints named in the Location header.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using AIWorkerService.Contracts;
using AIWorkerService.Services;

namespace AIWorkerService;

public static class LocalAdminEndpoints
{
    /// <summary>
    /// Adds every route in one pass. The route templates, HTTP verbs and exception mappings here
    /// together define the local API's contract.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Has no try/catch, so any failure in building the dashboard escapes the handler instead
        // of becoming a 400 or 409.
        app.MapGet("/local-api/dashboard", async (
            LocalDashboardService dashboard,
            CancellationToken cancellationToken) =>
            {
                var response = await dashboard.GetDashboardAsync(cancellationToken);
                return Results.Ok(response);
            });

        // The settings come from the JSON body. The stored copy is loaded first so that a failed
        // save can put the startup registration back to its previous value.
        app.MapPut("/local-api/settings", async (
            LocalUserSettings settings,
            LocalUserSettingsStore store,
            WindowsStartupService startup,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // The startup setting is applied before saving, so a failure here (for example
                // access denied) leaves the stored settings unchanged and returns 400. When the
                // store then refuses the settings, the stored startup setting is applied again.
                var stored = await store.LoadAsync(cancellationToken);
                startup.Apply(settings.StartWithWindows);
                try
                {
                    var saved = await store.SaveAsync(settings, cancellationToken);
                    return Results.Ok(saved);
                }
                catch
                {
                    // Puts back the startup setting that was stored before this request, then
                    // rethrows so the outer filter can map the original exception. If this Apply
                    // also throws, its exception replaces the original one.
                    startup.Apply(stored.StartWithWindows);
                    throw;
                }
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidOperationException
                or UnauthorizedAccessException)
            {
                // Only ArgumentException, InvalidOperationException and
                // UnauthorizedAccessException become 400 with the message; any other failure from
                // load, apply or save escapes.
                return Results.BadRequest(new { exception.Message });
            }
        });

        // Unlike the download and test endpoints, an HttpRequestException raised while linking is
        // reported as 400 rather than 502.
        app.MapPost("/local-api/account/link", async (
            LinkAccountRequest request,
            LocalDashboardService dashboard,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var settings = await dashboard.LinkAccountAsync(request.ApiKey, cancellationToken);
                return Results.Ok(settings);
            }
            catch (Exception exception) when (exception is ArgumentException
                or InvalidOperationException
                or HttpRequestException)
            {
                return Results.BadRequest(new { exception.Message });
            }
        });

        app.MapDelete("/local-api/account/link", async (
            LocalDashboardService dashboard,
            CancellationToken cancellationToken) =>
        {
            // Unlinking has no exception mapping and returns whatever settings the dashboard
            // service gives back.
            var settings = await dashboard.UnlinkAccountAsync(cancellationToken);
            return Results.Ok(settings);
        });

        app.MapPost("/local-api/terms/accept", async (
            AcceptTermsRequest request,
            LocalUserSettingsStore store,
            CancellationToken cancellationToken) =>
        {
            // A request with Accepted false is rejected before the store is touched, so only the
            // Version value reaches AcceptTermsAsync.
            if (!request.Accepted)
            {
                return Results.BadRequest(new { Message = "Terms must be accepted." });
            }

            try
            {
                var settings = await store.AcceptTermsAsync(request.Version, cancellationToken);
                return Results.Ok(settings);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { exception.Message });
            }
        });

        // The :int constraint means a non-numeric id never matches this route. The runtime name
        // picks the path: Ollama installs inline and returns 200, llama.cpp starts a background
        // download and returns 202, and any other runtime gets 400.
        app.MapPost("/local-api/models/{modelId:int}/download", async (
            int modelId,
            LocalDashboardService dashboard,
            OllamaModelManager modelManager,
            ArtifactDownloadManager artifactDownloads,
            AgentApiClient api,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var model = await dashboard.ResolveDownloadableModelAsync(modelId, cancellationToken);
                // The runtime comparison ignores case, so "ollama" and "OLLAMA" both take the
                // inline install path.
                if (string.Equals(model.RuntimeName, "Ollama", StringComparison.OrdinalIgnoreCase))
                {
                    // This awaits the whole Ollama pull inside the request, so the 200 "Installed"
                    // reply comes only after DownloadAsync finishes.
                    await modelManager.DownloadAsync(model.LocalModelName, cancellationToken);
                    return Results.Ok(new
                    {
                        model.ModelId,
                        model.LocalModelName,
                        Status = "Installed"
                    });
                }

                if (!string.Equals(model.RuntimeName, "llama.cpp", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.BadRequest(new
                    {
                        Message = $"Downloads for runtime '{model.RuntimeName}' are not supported."
                    });
                }

                // This call sits outside the inner try, so an InvalidOperationException thrown
                // here falls through to the outer filter and becomes 502, not 409.
                var identity = await dashboard.RequireIdentityAsync(cancellationToken);
                try
                {
                    // The ticket lambda captures the identity and model id and uses the token it
                    // is handed rather than this request's cancellationToken. The request token is
                    // not passed to StartDownload at all.
                    var snapshot = artifactDownloads.StartDownload(
                        model.ModelId,
                        model.ModelKey,
                        token => api.GetArtifactDownloadTicketAsync(identity, model.ModelId, token));
                    // 202 Accepted sets the Location header to the polling endpoint and returns
                    // the download's first snapshot.
                    return Results.Accepted("/local-api/downloads/current", snapshot);
                }
                catch (InvalidOperationException exception)
                {
                    // Only one download runs at a time.
                    return Results.Conflict(new { exception.Message });
                }
            }
            catch (KeyNotFoundException exception)
            {
                // A KeyNotFoundException from any step in the outer try, such as resolving the
                // model id, becomes 404.
                return Results.NotFound(new { exception.Message });
            }
            catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
            {
                // The inner catch handles StartDownload's InvalidOperationException first, so this
                // 502 problem response covers only the other calls in the outer try.
                return Results.Problem(exception.Message, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        // Synchronous and unconditional: it always returns 200 with the manager's current
        // snapshot.
        app.MapGet("/local-api/downloads/current", (ArtifactDownloadManager artifactDownloads) =>
            Results.Ok(artifactDownloads.Snapshot()));

        app.MapPost("/local-api/downloads/current/cancel", (ArtifactDownloadManager artifactDownloads) =>
        {
            try
            {
                // If Cancel throws InvalidOperationException the reply is 409. Otherwise the
                // snapshot is taken right after the cancel request.
                artifactDownloads.Cancel();
                return Results.Accepted("/local-api/downloads/current", artifactDownloads.Snapshot());
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapPost("/local-api/updates/check", async (
            WorkerUpdateService updates,
            CancellationToken cancellationToken) =>
        {
            // The update check has no exception mapping, so every failure escapes the handler.
            var snapshot = await updates.CheckAsync(cancellationToken);
            return Results.Ok(snapshot);
        });

        app.MapPost("/local-api/updates/download", (WorkerUpdateService updates) =>
        {
            try
            {
                // StartDownload's return value becomes the 202 body, and the Location header
                // points at the dashboard endpoint instead of a download-specific one.
                return Results.Accepted("/local-api/dashboard", updates.StartDownload());
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapPost("/local-api/updates/download/cancel", (WorkerUpdateService updates) =>
        {
            try
            {
                updates.Cancel();
                // The snapshot is read after Cancel returns, and an InvalidOperationException from
                // either call becomes 409.
                return Results.Accepted("/local-api/dashboard", updates.Snapshot());
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapPost("/local-api/models/{modelId:int}/test", async (
            int modelId,
            TestModelRequest request,
            LocalDashboardService dashboard,
            InferenceRunnerResolver inferenceRunners,
            CancellationToken cancellationToken) =>
        {
            // The blank check runs before the length check, so a null or whitespace-only prompt
            // never reaches Length.
            if (string.IsNullOrWhiteSpace(request.Prompt))
            {
                return Results.BadRequest(new { Message = "A prompt is required." });
            }

            // The limit counts the raw prompt, surrounding whitespace included, but the prompt
            // sent to the runner is trimmed. A 20,001-character prompt with one trailing space is
            // therefore rejected even though its trimmed form would fit.
            if (request.Prompt.Length > 20000)
            {
                return Results.BadRequest(new { Message = "The prompt cannot exceed 20,000 characters." });
            }

            try
            {
                var model = await dashboard.ResolveDownloadableModelAsync(modelId, cancellationToken);
                // The runner is picked by the model's runtime name. What happens for a name the
                // resolver does not know depends on InferenceRunnerResolver.
                var runner = inferenceRunners.Resolve(model.RuntimeName);
                // The model must already be available in its runtime; if it is not, the handler
                // answers 409 and nothing runs.
                if (!await runner.IsModelAvailableAsync(model, cancellationToken))
                {
                    return Results.Conflict(new
                    {
                        Message = $"'{model.LocalModelName}' is not available in {model.RuntimeName}."
                    });
                }

                // The stopwatch starts after resolution and the availability check, so DurationMs
                // covers only the RunAsync call.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // A synthetic work item: assignment and request ids of 0, attempt 1, an empty
                // lease token and a lease that ends five minutes from now. JsonSerializer builds
                // the prompt JSON, so quotes and newlines in the prompt are escaped for it.
                var result = await runner.RunAsync(model, new WorkEnvelope(
                    AssignmentId: 0,
                    RequestId: 0,
                    AttemptNumber: 1,
                    LeaseExpiresAt: DateTime.UtcNow.AddMinutes(5),
                    LeaseToken: string.Empty,
                    ModelId: model.ModelId,
                    ModelKey: model.ModelKey,
                    PromptJson: System.Text.Json.JsonSerializer.Serialize(new { prompt = request.Prompt.Trim() }),
                    ParametersJson: "{}",
                    MetadataJson: """{"mode":"local-test"}"""), cancellationToken);
                stopwatch.Stop();

                // A "content" property yields its string, and a JSON null becomes an empty string.
                // Otherwise the whole response JSON text is returned. Per System.Text.Json,
                // TryGetProperty on a non-object or GetString on a non-string value throws
                // InvalidOperationException, which the filter below turns into 502.
                var answer = result.Response.TryGetProperty("content", out var content)
                    ? content.GetString() ?? string.Empty
                    : result.Response.ToString();
                return Results.Ok(new
                {
                    model.ModelId,
                    model.ModelKey,
                    model.LocalModelName,
                    model.RuntimeName,
                    Answer = answer,
                    DurationMs = stopwatch.ElapsedMilliseconds
                });
            }
            catch (KeyNotFoundException exception)
            {
                // A KeyNotFoundException, for example from resolving the model id, becomes 404
                // here as in the download endpoint.
                return Results.NotFound(new { exception.Message });
            }
            catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
            {
                return Results.Problem(exception.Message, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        // Only "stop" is handled, compared without case. Every other action value gets 404, and
        // StopAsync failures are not caught.
        app.MapPost("/local-api/runtimes/llama.cpp/{action}", async (
            string action,
            LlamaCppRuntimeManager runtimeManager,
            CancellationToken cancellationToken) =>
        {
            if (!string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase))
            {
                return Results.NotFound();
            }

            await runtimeManager.StopAsync(cancellationToken);
            return Results.Ok(runtimeManager.Snapshot());
        });

        app.MapPost("/local-api/runtimes/comfyui/{action}", async (
            string action,
            ComfyUiRuntimeManager runtimeManager,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // The action comparisons ignore case. "start" waits until the ComfyUI runtime is
                // ready, and a TimeoutException or FileNotFoundException from that becomes 400.
                if (string.Equals(action, "start", StringComparison.OrdinalIgnoreCase))
                {
                    await runtimeManager.EnsureReadyAsync(cancellationToken);
                }
                else if (string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase))
                {
                    await runtimeManager.StopAsync(cancellationToken);
                }
                else
                {
                    // An unknown action returns 404 from inside the try, before any snapshot is
                    // taken.
                    return Results.NotFound();
                }

                return Results.Ok(runtimeManager.Snapshot());
            }
            catch (Exception exception) when (exception is InvalidOperationException
                or FileNotFoundException or TimeoutException)
            {
                return Results.BadRequest(new { exception.Message });
            }
        });

        app.MapPost("/local-api/images/test", async (
            TestImageRequest request,
            ComfyUiImageGenerationProvider provider,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // The request fields pass through unchanged, and the last argument is fixed at 1.
                // Any range checks on width, height, steps or seed belong to the provider, whose
                // ArgumentException becomes 400.
                var result = await provider.GenerateAsync(
                    new ImageGenerationRequest(
                        request.Prompt,
                        request.NegativePrompt,
                        request.Width,
                        request.Height,
                        request.Steps,
                        request.Seed,
                        1),
                    cancellationToken);

                // Select is deferred, so each image's base64 data URL is built while the result is
                // serialized, after this try block has already returned. A 3-byte image becomes 4
                // base64 characters, and the full content is embedded in the JSON body.
                return Results.Ok(new
                {
                    result.RuntimeName,
                    result.PromptId,
                    result.Seed,
                    result.DurationMs,
                    Images = result.Images.Select(image => new
                    {
                        image.ContentType,
                        image.FileName,
                        image.Width,
                        image.Height,
                        DataUrl = $"data:{image.ContentType};base64,{Convert.ToBase64String(image.Content)}"
                    })
                });
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or FileNotFoundException or InvalidDataException or TimeoutException or HttpRequestException)
            {
                return Results.BadRequest(new { exception.Message });
            }
        });

        app.MapPost("/local-api/audio/test", async (
            TestAudioRequest request,
            ComfyUiAudioGenerationProvider provider,
            CancellationToken cancellationToken) =>
        {
            try
            {
                // Same shape as the image test, with DurationSeconds in place of the image size
                // and the final argument again fixed at 1.
                var result = await provider.GenerateAsync(
                    new AudioGenerationRequest(
                        request.Prompt,
                        request.NegativePrompt,
                        request.DurationSeconds,
                        request.Seed,
                        1),
                    cancellationToken);

                return Results.Ok(new
                {
                    result.RuntimeName,
                    result.PromptId,
                    result.Seed,
                    result.DurationMs,
                    Audio = result.Audio.Select(file => new
                    {
                        file.ContentType,
                        file.FileName,
                        DataUrl = $"data:{file.ContentType};base64,{Convert.ToBase64String(file.Content)}"
                    })
                });
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or FileNotFoundException or InvalidDataException or TimeoutException or HttpRequestException)
            {
                return Results.BadRequest(new { exception.Message });
            }
        });

        app.MapPost("/local-api/remote-tests", async (
            WorkerQueueTestRequest request,
            LocalDashboardService dashboard,
            AgentApiClient api,
            CancellationToken cancellationToken) =>
        {
            // ModelId must be positive and the prompt must be non-blank and at most 20,000 raw
            // characters before the identity or the remote API is touched.
            if (request.ModelId <= 0)
            {
                return Results.BadRequest(new { Message = "ModelId is required." });
            }

            if (string.IsNullOrWhiteSpace(request.Prompt))
            {
                return Results.BadRequest(new { Message = "A prompt is required." });
            }

            if (request.Prompt.Length > 20000)
            {
                return Results.BadRequest(new { Message = "The prompt cannot exceed 20,000 characters." });
            }

            try
            {
                var identity = await dashboard.RequireIdentityAsync(cancellationToken);
                // The request body goes to the remote service unchanged; this handler does not
                // trim the prompt.
                var status = await api.SubmitRemoteTestAsync(identity, request, cancellationToken);
                return Results.Ok(status);
            }
            catch (InvalidOperationException exception)
            {
                // Only InvalidOperationException becomes 409 here; HttpRequestException and other
                // exceptions are not caught.
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapGet("/local-api/remote-tests/{requestId:int}", async (
            int requestId,
            LocalDashboardService dashboard,
            AgentApiClient api,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var identity = await dashboard.RequireIdentityAsync(cancellationToken);
                // Polls the remote test submitted by the previous endpoint, using the request id
                // taken from the route.
                var status = await api.GetRemoteTestAsync(identity, requestId, cancellationToken);
                return Results.Ok(status);
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapPut("/local-api/schedule", async (
            ReplaceWorkerScheduleRequest request,
            LocalDashboardService dashboard,
            AgentApiClient api,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var identity = await dashboard.RequireIdentityAsync(cancellationToken);
                // PUT replaces the whole schedule with the body, and the handler returns the
                // schedule the remote API sends back.
                var schedule = await api.ReplaceScheduleAsync(identity, request, cancellationToken);
                return Results.Ok(schedule);
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapPost("/local-api/schedule/exceptions", async (
            CreateWorkerScheduleExceptionRequest request,
            LocalDashboardService dashboard,
            AgentApiClient api,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var identity = await dashboard.RequireIdentityAsync(cancellationToken);
                // Adding an exception returns an empty 200, while deleting one below returns 204.
                await api.AddScheduleExceptionAsync(identity, request, cancellationToken);
                return Results.Ok();
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapDelete("/local-api/schedule/exceptions/{exceptionId:int}", async (
            int exceptionId,
            LocalDashboardService dashboard,
            AgentApiClient api,
            CancellationToken cancellationToken) =>
        {
            try
            {
                var identity = await dashboard.RequireIdentityAsync(cancellationToken);
                await api.DeleteScheduleExceptionAsync(identity, exceptionId, cancellationToken);
                return Results.NoContent();
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });

        app.MapPost("/local-api/worker/{action}", async (
            string action,
            LocalDashboardService dashboard,
            AgentApiClient api,
            CancellationToken cancellationToken) =>
        {
            // The pattern match compares exactly and is case-sensitive, unlike the runtime
            // endpoints, so "Pause" gets 404.
            if (action is not ("pause" or "resume" or "drain"))
            {
                return Results.NotFound();
            }

            try
            {
                var identity = await dashboard.RequireIdentityAsync(cancellationToken);
                await api.ChangeWorkerStatusAsync(identity, action, cancellationToken);
                // The response echoes the requested action as Status; it does not re-read the
                // worker's state from the service.
                return Results.Ok(new { Status = action });
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { exception.Message });
            }
        });
    }
}
