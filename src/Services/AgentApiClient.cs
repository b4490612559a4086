/*
 * Wraps every HTTP call the worker makes to the distributed AI API: enrollment, account
 * verification and linking, heartbeats, model and schedule reporting, release checks, work
 * polling, assignment lifecycle commands and asset uploads. Most worker calls build their message
 * through CreateWorkerRequest, which attaches the X-Worker-Token header and an optional JSON body.
 * Each response then passes through EnsureSuccessAsync, which turns a non-success status into an
 * HttpRequestException carrying the response body. Calls about a specific assignment also send the
 * lease token and the worker id. EnrollAsync is the one call that yields a WorkerIdentity, and
 * most other methods need that identity as input.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using AIWorkerService.Contracts;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

public sealed class AgentApiClient
{
    /// <summary>
    /// Request paths here are relative, so this client must have a BaseAddress configured where it
    /// is registered, or sending fails.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read once from IOptions in the constructor, so the enrollment key seen by EnrollAsync stays
    /// fixed for this instance's lifetime.
    /// </summary>
    private readonly AgentOptions _options;

    /// <summary>
    /// One shared instance is used both to serialize request bodies and to parse responses, so
    /// property names map the same way in both directions, with camelCase from the Web defaults.
    /// </summary>
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public AgentApiClient(HttpClient httpClient, IOptions<AgentOptions> options)
    {
        _httpClient = httpClient;
        _options = options.Value;
    }

    /// <summary>
    /// Only this call and VerifyAccountAsync run without a worker token; the returned identity
    /// supplies the WorkerId and WorkerToken used by every CreateWorkerRequest call.
    /// </summary>
    public async Task<WorkerIdentity> EnrollAsync(EnrollWorkerRequest request, CancellationToken cancellationToken)
    {
        // The key is checked before any request is built, so a missing or blank key fails at once
        // without touching the network.
        if (string.IsNullOrWhiteSpace(_options.EnrollmentKey))
        {
            throw new InvalidOperationException("Agent:EnrollmentKey is required for first-time enrollment.");
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, "api/distributed-ai/workers/enroll")
        {
            Content = JsonContent.Create(request, options: _jsonOptions)
        };
        // The enrollment key travels as a header, not in the JSON body, so the serialized request
        // never contains it.
        message.Headers.Add("X-Enrollment-Key", _options.EnrollmentKey);

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var identity = await response.Content.ReadFromJsonAsync<WorkerIdentity>(_jsonOptions, cancellationToken);
        // A body of JSON null deserializes to null; that becomes an exception, so callers never
        // receive a null identity.
        return identity ?? throw new InvalidOperationException("Enrollment returned an empty worker identity.");
    }

    /// <summary>
    /// Authenticates with the caller's API key as a Bearer token rather than a worker token, so it
    /// needs no WorkerIdentity and can run before linking.
    /// </summary>
    public async Task<VerifiedAccount> VerifyAccountAsync(string apiKey, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, "api/v1/account");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var account = await response.Content.ReadFromJsonAsync<VerifiedAccount>(_jsonOptions, cancellationToken);
        return account ?? throw new InvalidOperationException("Account verification returned an empty response.");
    }

    public async Task<WorkerCreditBalance> LinkWorkerAccountAsync(WorkerIdentity identity, string apiKey, CancellationToken cancellationToken)
    {
        // The anonymous object serializes as {"apiKey": "..."} under the Web naming policy,
        // sending the key in the body alongside the worker token header.
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/account/link", identity, new { apiKey });
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var balance = await response.Content.ReadFromJsonAsync<WorkerCreditBalance>(_jsonOptions, cancellationToken);
        return balance ?? throw new InvalidOperationException("Account linking returned an empty credit balance.");
    }

    public async Task<WorkerCreditBalance> GetWorkerCreditsAsync(WorkerIdentity identity, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Get, $"api/distributed-ai/workers/{identity.WorkerId}/credits", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var balance = await response.Content.ReadFromJsonAsync<WorkerCreditBalance>(_jsonOptions, cancellationToken);
        return balance ?? throw new InvalidOperationException("The credit balance endpoint returned an empty response.");
    }

    /// <summary>
    /// Returns no data; success is just the absence of an exception from EnsureSuccessAsync.
    /// </summary>
    public async Task SendHeartbeatAsync(WorkerIdentity identity, WorkerHeartbeatRequest request, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/heartbeat", identity, request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<WorkerRealtimeTicket> CreateRealtimeTicketAsync(WorkerIdentity identity, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/realtime-ticket", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var ticket = await response.Content.ReadFromJsonAsync<WorkerRealtimeTicket>(_jsonOptions, cancellationToken);
        return ticket ?? throw new InvalidOperationException("The real-time ticket endpoint returned an empty response.");
    }

    public async Task ReportModelAsync(WorkerIdentity identity, int modelId, WorkerModelRequest request, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Put, $"api/distributed-ai/workers/{identity.WorkerId}/models/{modelId}", identity, request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ReportLocalModelInventoryAsync(WorkerIdentity identity, WorkerLocalModelInventoryRequest request, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Put, $"api/distributed-ai/workers/{identity.WorkerId}/local-models", identity, request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<ModelCatalogueItem>> GetModelsAsync(WorkerIdentity identity, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Get, $"api/distributed-ai/workers/{identity.WorkerId}/models", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var models = await response.Content.ReadFromJsonAsync<List<ModelCatalogueItem>>(_jsonOptions, cancellationToken);
        // Unlike the other readers, a null body yields an empty list instead of an exception, so
        // callers can iterate without a null check.
        return models ?? new List<ModelCatalogueItem>();
    }

    public async Task<ArtifactDownloadTicket> GetArtifactDownloadTicketAsync(WorkerIdentity identity, int modelId, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/models/{modelId}/download-ticket", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var ticket = await response.Content.ReadFromJsonAsync<ArtifactDownloadTicket>(_jsonOptions, cancellationToken);
        return ticket ?? throw new InvalidOperationException("The artifact download-ticket endpoint returned an empty response.");
    }


    public async Task<WorkerReleaseTicket?> GetLatestWorkerReleaseAsync(WorkerIdentity identity, string currentVersion, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(
            HttpMethod.Get,
            $"api/distributed-ai/workers/{identity.WorkerId}/releases/latest" +
            $"?currentVersion={Uri.EscapeDataString(currentVersion)}",
            identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        // 204 means no release is offered. It is a success status, so it must be caught before
        // EnsureSuccessAsync and JSON parsing, because reading an empty body as JSON would throw.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        await EnsureSuccessAsync(response, cancellationToken);
        var ticket = await response.Content.ReadFromJsonAsync<WorkerReleaseTicket>(_jsonOptions, cancellationToken);
        return ticket ?? throw new InvalidOperationException("The worker release endpoint returned an empty response.");
    }

    public async Task<RemoteTestStatus> SubmitRemoteTestAsync(WorkerIdentity identity, WorkerQueueTestRequest request, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/tests", identity, request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var status = await response.Content.ReadFromJsonAsync<RemoteTestStatus>(_jsonOptions, cancellationToken);
        return status ?? throw new InvalidOperationException("Queued test endpoint returned an empty response.");
    }

    public async Task<RemoteTestStatus> GetRemoteTestAsync(WorkerIdentity identity, int requestId, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Get, $"api/distributed-ai/workers/{identity.WorkerId}/tests/{requestId}", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var status = await response.Content.ReadFromJsonAsync<RemoteTestStatus>(_jsonOptions, cancellationToken);
        return status ?? throw new InvalidOperationException("Queued test status endpoint returned an empty response.");
    }

    public async Task<WorkerScheduleResponse> GetScheduleAsync(WorkerIdentity identity, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Get, $"api/distributed-ai/workers/{identity.WorkerId}/schedule", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var schedule = await response.Content.ReadFromJsonAsync<WorkerScheduleResponse>(_jsonOptions, cancellationToken);
        return schedule ?? throw new InvalidOperationException("Schedule endpoint returned an empty response.");
    }

    public async Task<WorkerScheduleResponse> ReplaceScheduleAsync(WorkerIdentity identity, ReplaceWorkerScheduleRequest request, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Put, $"api/distributed-ai/workers/{identity.WorkerId}/schedule", identity, request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var schedule = await response.Content.ReadFromJsonAsync<WorkerScheduleResponse>(_jsonOptions, cancellationToken);
        return schedule ?? throw new InvalidOperationException("Schedule update returned an empty response.");
    }

    public async Task ChangeWorkerStatusAsync(WorkerIdentity identity, string action, CancellationToken cancellationToken)
    {
        // The action becomes a path segment, so only these three values are allowed; anything
        // else, including different casing, throws ArgumentOutOfRangeException before a request is
        // built.
        if (action is not ("pause" or "resume" or "drain")) throw new ArgumentOutOfRangeException(nameof(action));
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/{action}", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task AddScheduleExceptionAsync(WorkerIdentity identity, CreateWorkerScheduleExceptionRequest request, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/schedule/exceptions", identity, request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteScheduleExceptionAsync(WorkerIdentity identity, int exceptionId, CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(HttpMethod.Delete, $"api/distributed-ai/workers/{identity.WorkerId}/schedule/exceptions/{exceptionId}", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<WorkEnvelope?> PollAsync(WorkerIdentity identity, int leaseSeconds, CancellationToken cancellationToken)
    {
        // leaseSeconds goes into the query string unchecked; whatever range the server accepts is
        // enforced there.
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/workers/{identity.WorkerId}/poll?leaseSeconds={leaseSeconds}", identity);
        using var response = await _httpClient.SendAsync(message, cancellationToken);

        // 204 signals that no work is available. It is tested before EnsureSuccessAsync for the
        // same reason as the release check: an empty body cannot be parsed as JSON.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        // A body of JSON null returns null here, the same result the caller gets for 204.
        return await response.Content.ReadFromJsonAsync<WorkEnvelope>(_jsonOptions, cancellationToken);
    }

    /// <summary>
    /// The four commands below differ only in action and body; SendAssignmentCommandAsync adds the
    /// workerId query and the lease token to each.
    /// </summary>
    public Task AcknowledgeAsync(WorkerIdentity identity, WorkEnvelope assignment, CancellationToken cancellationToken)
        => SendAssignmentCommandAsync(identity, assignment, "acknowledge", null, cancellationToken);

    /// <summary>
    /// The action already carries a query string, so SendAssignmentCommandAsync joins workerId with
    /// '&amp;': leaseSeconds 30 gives "renew?leaseSeconds=30&amp;workerId=…".
    /// </summary>
    public Task RenewLeaseAsync(WorkerIdentity identity, WorkEnvelope assignment, int leaseSeconds, CancellationToken cancellationToken)
        => SendAssignmentCommandAsync(identity, assignment, $"renew?leaseSeconds={leaseSeconds}", null, cancellationToken);

    public Task CompleteAsync(WorkerIdentity identity, WorkEnvelope assignment, CompleteAssignmentRequest request, CancellationToken cancellationToken)
        => SendAssignmentCommandAsync(identity, assignment, "complete", request, cancellationToken);

    public Task FailAsync(WorkerIdentity identity, WorkEnvelope assignment, FailAssignmentRequest request, CancellationToken cancellationToken)
        => SendAssignmentCommandAsync(identity, assignment, "fail", request, cancellationToken);

    public async Task<RequestAssetUploadTicket> CreateAssetUploadTicketAsync(
        WorkerIdentity identity,
        WorkEnvelope assignment,
        CreateRequestAssetUploadRequest request,
        CancellationToken cancellationToken)
    {
        // The path identifies the assignment, so the worker id rides in the query string while the
        // worker token and lease token go in headers.
        using var message = CreateWorkerRequest(
            HttpMethod.Post,
            $"api/distributed-ai/assignments/{assignment.AssignmentId}/assets/upload-ticket" +
            $"?workerId={identity.WorkerId}",
            identity,
            request);
        // The lease token from the assignment envelope is sent with the worker token, as
        // SendAssignmentCommandAsync does for the other assignment commands.
        message.Headers.Add("X-Lease-Token", assignment.LeaseToken);

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var ticket = await response.Content.ReadFromJsonAsync<RequestAssetUploadTicket>(
            _jsonOptions,
            cancellationToken);

        return ticket ?? throw new InvalidOperationException(
            "The API returned an empty asset upload ticket.");
    }

    /// <summary>
    /// Sends the bytes straight to ticket.UploadUrl with no X-Worker-Token; the only extra request
    /// headers are the ones the ticket supplies.
    /// </summary>
    public async Task UploadAssetAsync(
        RequestAssetUploadTicket ticket,
        byte[] content,
        string contentType,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Put, ticket.UploadUrl)
        {
            Content = new ByteArrayContent(content)
        };

        // Parse throws FormatException for a malformed content type, which happens before anything
        // is sent.
        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);

        foreach (var header in ticket.Headers)
        {
            // Content-Type belongs on the content headers and is already set from contentType
            // above, so the ticket's copy is skipped rather than added to the request headers.
            if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Values are added without validation, so header strings from the ticket are passed
            // through without strict format parsing.
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ConfirmAssetUploadAsync(
        WorkerIdentity identity,
        WorkEnvelope assignment,
        long requestAssetId,
        CancellationToken cancellationToken)
    {
        using var message = CreateWorkerRequest(
            HttpMethod.Post,
            $"api/distributed-ai/assignments/{assignment.AssignmentId}/assets/{requestAssetId}/confirm" +
            $"?workerId={identity.WorkerId}",
            identity);
        // Like the upload-ticket call, confirmation is scoped to the assignment and carries the
        // same lease token and workerId query.
        message.Headers.Add("X-Lease-Token", assignment.LeaseToken);

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    private async Task SendAssignmentCommandAsync(WorkerIdentity identity, WorkEnvelope assignment, string action, object? content, CancellationToken cancellationToken)
    {
        // Picks the joiner for workerId: "complete" has no '?', giving "complete?workerId=7",
        // while "renew?leaseSeconds=30" already has one, giving
        // "renew?leaseSeconds=30&workerId=7".
        var separator = action.Contains('?') ? '&' : '?';
        using var message = CreateWorkerRequest(HttpMethod.Post, $"api/distributed-ai/assignments/{assignment.AssignmentId}/{action}{separator}workerId={identity.WorkerId}", identity, content);
        message.Headers.Add("X-Lease-Token", assignment.LeaseToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Central builder for worker-authenticated requests; callers own the returned message and
    /// dispose it with using.
    /// </summary>
    private HttpRequestMessage CreateWorkerRequest(HttpMethod method, string path, WorkerIdentity identity, object? content = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Worker-Token", identity.WorkerToken);

        // With null content the request has no body at all, so commands such as acknowledge and
        // the bodyless POSTs send an empty request.
        if (content is not null)
        {
            request.Content = JsonContent.Create(content, options: _jsonOptions);
        }

        return request;
    }

    /// <summary>
    /// Overload for this API; the fixed name "API" leads the error message.
    /// </summary>
    private static Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        => EnsureSuccessAsync(response, "API", cancellationToken);

    /// <summary>
    /// The same check for the local runtimes, whose name leads the message.
    /// </summary>
    internal static async Task EnsureSuccessAsync(HttpResponseMessage response, string serviceName, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read only on failure so the server's error text reaches the message. For
        // example, a 404 becomes "API returned 404 Not Found: …", and the status code is also
        // passed to the exception for callers to inspect.
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new HttpRequestException(
            $"{serviceName} returned {(int)response.StatusCode} {response.ReasonPhrase}: {responseContent}",
            null,
            response.StatusCode);
    }
}
