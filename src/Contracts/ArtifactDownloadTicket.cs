/*
 * Immutable record for one downloadable artifact file, carrying its expected size, SHA-256 hash
 * and an expiring download URL.
 */
namespace AIWorkerService.Contracts;

public sealed record ArtifactDownloadTicket(
    int ModelId,
    string ModelKey,
    string RuntimeName,
    string FileName,
    long SizeBytes,
    string Sha256,
    string DownloadUrl,
    DateTimeOffset ExpiresAt
);
