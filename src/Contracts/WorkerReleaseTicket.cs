/*
 * Immutable record for one worker release file, with its version, size, SHA-256 hash, notes and an
 * expiring download URL.
 */
namespace AIWorkerService.Contracts;

public sealed record WorkerReleaseTicket(
    string Version,
    string FileName,
    long SizeBytes,
    string Sha256,
    string DownloadUrl,
    DateTimeOffset ExpiresAt,
    string ReleaseNotes
);
