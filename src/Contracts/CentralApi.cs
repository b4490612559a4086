/*
 * Mutable contract types: a request naming a model id and a prompt, and a status snapshot with
 * attempt counters, optional timestamps, response data, finish reason and inference time.
 */
using System.Text.Json;

namespace AIWorkerService.Contracts;

public sealed class WorkerQueueTestRequest
{
    public int ModelId { get; set; }
    public string Prompt { get; set; } = string.Empty;
}

public sealed class RemoteTestStatus
{
    public int RequestId { get; set; }
    public int ModelId { get; set; }
    /// <summary>
    /// Keeps "Queued" when the object is created or deserialized without a Status value.
    /// </summary>
    public string Status { get; set; } = "Queued";
    public int AttemptCount { get; set; }
    public int MaximumAttempts { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// Raw response text, while Response below holds a JsonElement form, and nothing here keeps the
    /// two in step.
    /// </summary>
    public string? ResponseJson { get; set; }
    public JsonElement? Response { get; set; }
    public string? FinishReason { get; set; }
    public long? InferenceDurationMs { get; set; }
}
