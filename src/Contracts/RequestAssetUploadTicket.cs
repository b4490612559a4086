namespace AIWorkerService.Contracts;

/// <summary>
/// Represents an authorization to upload a generated output asset.
/// </summary>
public sealed record RequestAssetUploadTicket(
    long RequestAssetId,
    string UploadUrl,
    string Method,
    Dictionary<string, string> Headers,
    DateTimeOffset ExpiresAt);
