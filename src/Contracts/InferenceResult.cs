using System.Text.Json;

namespace AIWorkerService.Contracts;

/// <summary>
/// Represents the response returned by the inference endpoint.
/// </summary>
public sealed record InferenceResult(
    JsonElement Response,
    string? FinishReason,
    int? PromptTokenCount,
    int? OutputTokenCount,
    long InferenceDurationMs,
    decimal? TokensPerSecond);
