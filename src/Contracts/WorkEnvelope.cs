namespace AIWorkerService.Contracts;

/// <summary>
/// Represents a leased work assignment.
/// </summary>
public sealed record WorkEnvelope(
    int AssignmentId,
    int RequestId,
    int AttemptNumber,
    DateTime LeaseExpiresAt,
    string LeaseToken,
    int ModelId,
    string ModelKey,
    string PromptJson,
    string ParametersJson,
    string MetadataJson);
