/*
 * Plain property bags for reporting a finished assignment with optional token and timing figures,
 * describing an asset to upload, and reporting a failure.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace AIWorkerService.Contracts;

public sealed class CompleteAssignmentRequest
{
    /// <summary>
    /// Raw JSON of any shape; when absent it stays default with ValueKind Undefined.
    /// </summary>
    public JsonElement Response { get; set; }
    public string? FinishReason { get; set; }
    public int? PromptTokenCount { get; set; }
    public int? OutputTokenCount { get; set; }
    public long? QueueDurationMs { get; set; }
    public long? ModelLoadDurationMs { get; set; }
    public long? InferenceDurationMs { get; set; }
    public decimal? TokensPerSecond { get; set; }
}

public sealed class CreateRequestAssetUploadRequest
{
    public string ContentType { get; set; } = "image/png";
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? Sha256 { get; set; }
}

public sealed class FailAssignmentRequest
{
    public string ErrorCode { get; set; } = "WorkerError";
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// The initializer makes an omitted flag deserialize as true.
    /// </summary>
    public bool Retryable { get; set; } = true;
}
