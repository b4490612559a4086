/*
 * Runs at most one model artifact download at a time in the background and exposes its progress as
 * an anonymous snapshot object. StartDownload resets the shared state and launches DownloadAsync.
 * DownloadAsync gets a ticket from the caller's factory, checks the target path and the storage
 * limits, and resumes any .partial file with an HTTP range request. It then verifies the length
 * and SHA-256 and renames the partial file into place. The state, the task and the cancellation
 * source are read and written under _sync, so snapshots taken from other threads see consistent
 * values. Cancel and host shutdown both cancel the same token source, which DownloadAsync records
 * as the Cancelled phase.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using AIWorkerService.Contracts;

namespace AIWorkerService.Services;

/// <summary>
/// Acts as a hosted service only so that StopAsync can cancel and await a running download on
/// shutdown; StartAsync starts nothing.
/// </summary>
public sealed class ArtifactDownloadManager : IHostedService, IDisposable
{
    /// <summary>
    /// Multiplier for the GB settings, 1024^3, so a setting of 2 means 2,147,483,648 bytes.
    /// </summary>
    private const decimal BytesPerGiB = 1073741824m;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalUserSettingsStore _settingsStore;
    private readonly ILogger<ArtifactDownloadManager> _logger;
    /// <summary>
    /// Guards _state, _downloadTask and _downloadCancellation. Monitor locks are reentrant, so
    /// StartDownload can call Snapshot while holding it, and so can the synchronous start of
    /// DownloadAsync through Update.
    /// </summary>
    private readonly object _sync = new();
    private CancellationTokenSource? _downloadCancellation;
    private Task? _downloadTask;
    /// <summary>
    /// Replaced wholesale by each StartDownload and otherwise changed in place only through Update.
    /// </summary>
    private ArtifactDownloadState _state = ArtifactDownloadState.Idle;

    public ArtifactDownloadManager(
        IHttpClientFactory httpClientFactory,
        LocalUserSettingsStore settingsStore,
        ILogger<ArtifactDownloadManager> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settingsStore = settingsStore;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Task? active;
        lock (_sync)
        {
            // Cancellation is requested under the lock, so a concurrent StartDownload cannot swap
            // in a new source between reading the task and cancelling.
            _downloadCancellation?.Cancel();
            active = _downloadTask;
        }
        if (active is not null)
        {
            try
            {
                // WaitAsync stops waiting when the host's shutdown token fires, even if the
                // download has not yet reacted to its own cancellation.
                await active.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The worker is shutting down after requesting cancellation.
            }
        }
    }

    public object Snapshot()
    {
        lock (_sync)
        {
            // Guards against a zero size, which is the case before the ticket arrives; for
            // example, 512 of 2048 bytes gives 25.0.
            decimal percent = _state.SizeBytes <= 0
                ? 0
                : Math.Round(_state.BytesDownloaded * 100m / _state.SizeBytes, 1);
            // IsActive is true only while the task is unfinished, so a download that is installed,
            // failed or cancelled reads false while its last phase remains visible.
            return new
            {
                _state.ModelId,
                _state.ModelKey,
                _state.FileName,
                _state.Phase,
                _state.BytesDownloaded,
                _state.SizeBytes,
                Percent = percent,
                _state.BytesPerSecond,
                _state.StartedAt,
                _state.CompletedAt,
                _state.Error,
                IsActive = _downloadTask is { IsCompleted: false }
            };
        }
    }

    public object StartDownload(int modelId, string modelKey, Func<CancellationToken, Task<ArtifactDownloadTicket>> ticketFactory)
    {
        lock (_sync)
        {
            // A completed task allows a new start whatever its outcome; an unfinished one blocks
            // it.
            if (_downloadTask is { IsCompleted: false })
            {
                throw new InvalidOperationException($"A download for '{_state.ModelKey}' is already running.");
            }
            // The previous source is disposed only once its task has completed.
            _downloadCancellation?.Dispose();
            _downloadCancellation = new CancellationTokenSource();
            _state = new ArtifactDownloadState
            {
                ModelId = modelId,
                ModelKey = modelKey,
                Phase = "Authorizing",
                StartedAt = DateTimeOffset.UtcNow
            };
            // DownloadAsync runs synchronously up to its first incomplete await while this lock is
            // held. The stored task is what Snapshot, Cancel and StopAsync inspect.
            _downloadTask = DownloadAsync(ticketFactory, _downloadCancellation.Token);
            return Snapshot();
        }
    }

    public void Cancel()
    {
        lock (_sync)
        {
            // Throws rather than ignoring a cancel when nothing is running; the phase reads
            // Cancelling until DownloadAsync records Cancelled.
            if (_downloadTask is null || _downloadTask.IsCompleted)
            {
                throw new InvalidOperationException("There is no active download.");
            }
            _state.Phase = "Cancelling";
            _downloadCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Records every outcome in the state instead of throwing: success, cancellation and failure
    /// each end in a terminal phase with CompletedAt set.
    /// </summary>
    private async Task DownloadAsync(
        Func<CancellationToken, Task<ArtifactDownloadTicket>> ticketFactory,
        CancellationToken cancellationToken)
    {
        try
        {
            var ticket = await ticketFactory(cancellationToken);
            // The ticket is validated before any of its fields reach the state or the file system.
            ValidateTicket(ticket);
            Update(state =>
            {
                state.ModelId = ticket.ModelId;
                state.ModelKey = ticket.ModelKey;
                state.FileName = Path.GetFileName(ticket.FileName);
                state.SizeBytes = ticket.SizeBytes;
                state.Phase = "Checking storage";
            });

            var settings = await _settingsStore.LoadAsync(cancellationToken);
            Directory.CreateDirectory(settings.ModelDirectory);
            var fileName = Path.GetFileName(ticket.FileName);
            // A name with any directory part differs from its own GetFileName result, so nested or
            // rooted names are rejected here.
            if (!string.Equals(fileName, ticket.FileName, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The artifact file name is not safe.");
            }
            var modelRoot = Path.GetFullPath(settings.ModelDirectory);
            var finalPath = Path.GetFullPath(Path.Combine(modelRoot, fileName));
            // The trailing separator stops a sibling folder such as models2 from passing the
            // prefix test. A name of '..' passes the earlier check but resolves to the parent of
            // modelRoot, so it is rejected here.
            var requiredRootPrefix = modelRoot
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!finalPath.StartsWith(requiredRootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The artifact path leaves the model directory.");
            }
            var partialPath = finalPath + ".partial";

            // An existing file with the right hash counts as already installed, and the network is
            // skipped entirely.
            if (File.Exists(finalPath) && await HasExpectedHashAsync(finalPath, ticket.Sha256, cancellationToken))
            {
                Update(state =>
                {
                    state.BytesDownloaded = ticket.SizeBytes;
                    state.Phase = "Installed";
                    state.CompletedAt = DateTimeOffset.UtcNow;
                });
                return;
            }
            if (File.Exists(finalPath))
            {
                // A final file with the wrong hash is kept under a timestamped name instead of
                // being overwritten.
                var invalidPath = finalPath + $".invalid-{DateTime.UtcNow:yyyyMMddHHmmss}";
                File.Move(finalPath, invalidPath);
            }

            // A partial file longer than the artifact cannot be a prefix of it, so it is
            // discarded; a shorter one is kept for resuming.
            var existingLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
            if (existingLength > ticket.SizeBytes)
            {
                File.Delete(partialPath);
                existingLength = 0;
            }

            // Only the bytes still to fetch are charged against the limits; for example, a
            // 1000-byte artifact with 400 bytes on disk asks for 600.
            EnsureStorage(settings, ticket.SizeBytes - existingLength);
            Update(state =>
            {
                state.BytesDownloaded = existingLength;
                state.Phase = "Downloading";
            });

            await DownloadWithTicketRefreshAsync(
                ticket, ticketFactory, partialPath, existingLength, cancellationToken);

            Update(state => state.Phase = "Verifying");
            // A wrong length fails here without a hash pass, and the partial file stays on disk.
            var actualLength = new FileInfo(partialPath).Length;
            if (actualLength != ticket.SizeBytes)
            {
                throw new InvalidDataException($"Downloaded {actualLength} bytes; expected {ticket.SizeBytes}.");
            }
            if (!await HasExpectedHashAsync(partialPath, ticket.Sha256, cancellationToken))
            {
                // A full-size partial with the wrong bytes cannot be resumed, so it is removed and
                // the next attempt fetches the whole file again.
                File.Delete(partialPath);
                throw new InvalidDataException("The downloaded artifact SHA-256 does not match the approved value.");
            }

            // The final name is given only to a partial file whose length and hash both matched
            // the ticket.
            File.Move(partialPath, finalPath);
            Update(state =>
            {
                state.BytesDownloaded = ticket.SizeBytes;
                state.Phase = "Installed";
                state.CompletedAt = DateTimeOffset.UtcNow;
                state.Error = null;
            });
            _logger.LogInformation("Installed model artifact {ModelKey} at {Path}.", ticket.ModelKey, finalPath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter matches only this download's own token, so other cancellations, such as
            // HTTP timeouts, fall to the general handler and are recorded as Failed.
            Update(state =>
            {
                state.Phase = "Cancelled";
                state.CompletedAt = DateTimeOffset.UtcNow;
                state.Error = null;
            });
        }
        catch (Exception exception)
        {
            // The exception message becomes the visible Error, while the full exception goes to
            // the log.
            Update(state =>
            {
                state.Phase = "Failed";
                state.CompletedAt = DateTimeOffset.UtcNow;
                state.Error = exception.Message;
            });
            _logger.LogError(exception, "Artifact download for {ModelKey} failed.", _state.ModelKey);
        }
    }

    /// <summary>
    /// Streams the artifact into partialPath, resuming from existingLength when the server honours
    /// the range request. After a 403 it retries once with a fresh ticket.
    /// </summary>
    private async Task DownloadWithTicketRefreshAsync(
        ArtifactDownloadTicket initialTicket,
        Func<CancellationToken, Task<ArtifactDownloadTicket>> ticketFactory,
        string partialPath,
        long existingLength,
        CancellationToken cancellationToken)
    {
        var ticket = initialTicket;
        var refreshed = false;
        while (true)
        {
            var client = _httpClientFactory.CreateClient("ArtifactDownloads");
            using var request = new HttpRequestMessage(HttpMethod.Get, ticket.DownloadUrl);
            // Asks only for the missing tail; for example, 400 bytes on disk sends bytes=400- for
            // a 1000-byte artifact.
            if (existingLength > 0)
            {
                request.Headers.Range = new RangeHeaderValue(existingLength, null);
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            using var response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // The refreshed flag limits this to one refresh. A second 403 falls through to
            // EnsureSuccessStatusCode and fails the download.
            if (response.StatusCode == HttpStatusCode.Forbidden && !refreshed)
            {
                // S3 reports expired presigned-URL requests as 403 AccessDenied.
                var refreshedTicket = await ticketFactory(cancellationToken);
                ValidateTicket(refreshedTicket);
                // The new ticket may carry a different URL but must describe identical bytes, so
                // the kept partial file is never joined to another artifact.
                EnsureSameArtifact(initialTicket, refreshedTicket);
                ticket = refreshedTicket;
                refreshed = true;
                continue;
            }

            if (existingLength > 0 &&
                response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable &&
                existingLength == ticket.SizeBytes)
            {
                // A previous attempt completed the transfer but failed before
                // the local rename/status update. The hash check that follows
                // decides the result.
                return;
            }

            // Any other non-success status throws here, including 416 when the partial file is
            // shorter than the artifact.
            response.EnsureSuccessStatusCode();
            // Only 206 Partial Content means the body continues the existing bytes; a 200 carries
            // the whole object from byte zero.
            var resumed = existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (existingLength > 0 && !resumed)
            {
                // The origin replaced, rather than resumed, the object. Start a
                // fresh partial file rather than mixing bytes from two objects.
                existingLength = 0;
                Update(state => state.BytesDownloaded = 0);
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Create truncates the stale partial bytes when the server sent the whole object.
            var fileMode = resumed ? FileMode.Append : FileMode.Create;
            await using var target = new FileStream(
                partialPath, fileMode, FileAccess.Write, FileShare.Read,
                bufferSize: 1024 * 1024,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous);

            var buffer = new byte[1024 * 1024];
            var speedWatch = Stopwatch.StartNew();
            long bytesInWindow = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                existingLength += read;
                bytesInWindow += read;
                // The rate is the bytes of this response divided by the time since it began. It is
                // an average that excludes bytes resumed from disk.
                double rate = speedWatch.Elapsed.TotalSeconds > 0
                    ? bytesInWindow / speedWatch.Elapsed.TotalSeconds
                    : 0;
                // Progress is published once per read chunk, which is at most 1 MiB, taking the
                // lock each time.
                Update(state =>
                {
                    state.BytesDownloaded = existingLength;
                    state.BytesPerSecond = rate;
                });
            }
            // Flushes before the caller reopens the file to measure and hash it.
            await target.FlushAsync(cancellationToken);
            return;
        }
    }

    /// <summary>
    /// A valid hash is exactly 64 hex digits of either case. Plain HTTP is accepted only for
    /// loopback hosts, and every other URL must be absolute HTTPS.
    /// </summary>
    private static void ValidateTicket(ArtifactDownloadTicket ticket)
    {
        if (ticket.ModelId <= 0 || string.IsNullOrWhiteSpace(ticket.ModelKey) ||
            string.IsNullOrWhiteSpace(ticket.FileName) || ticket.SizeBytes <= 0 ||
            string.IsNullOrWhiteSpace(ticket.Sha256) || ticket.Sha256.Length != 64 ||
            !ticket.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The artifact download ticket is incomplete.");
        }
        if (!Uri.TryCreate(ticket.DownloadUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            throw new InvalidDataException("Artifact downloads require HTTPS, except for localhost testing.");
        }
    }

    private static void EnsureSameArtifact(ArtifactDownloadTicket expected, ArtifactDownloadTicket refreshed)
    {
        // The file name must match exactly, while the hash is compared case-insensitively, as
        // HasExpectedHashAsync does.
        if (expected.ModelId != refreshed.ModelId ||
            expected.SizeBytes != refreshed.SizeBytes ||
            !string.Equals(expected.FileName, refreshed.FileName, StringComparison.Ordinal) ||
            !string.Equals(expected.Sha256, refreshed.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The refreshed ticket describes a different model artifact.");
        }
    }

    private static void EnsureStorage(LocalUserSettings settings, long remainingBytes)
    {
        var modelDirectory = new DirectoryInfo(settings.ModelDirectory);
        // Every file under the model directory counts toward the limit, including .partial and
        // .invalid files. Because the current partial is already counted, only remainingBytes is
        // added.
        long storedBytes = modelDirectory.Exists
            ? modelDirectory.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
            : 0L;
        // With MaximumStorageGb set to 2, the limit is 2,147,483,648 bytes, so 1.5 GiB stored plus
        // 1 GiB remaining exceeds it and throws.
        decimal limitBytes = settings.MaximumStorageGb * BytesPerGiB;
        if (storedBytes + remainingBytes > limitBytes)
        {
            throw new IOException("The model would exceed the configured storage limit.");
        }

        var root = Path.GetPathRoot(Path.GetFullPath(settings.ModelDirectory)) ??
            throw new IOException("The model storage drive could not be resolved.");
        // Free space is measured after subtracting the pending bytes, so the configured reserve
        // must still be left once the download finishes.
        var available = new DriveInfo(root).AvailableFreeSpace - remainingBytes;
        decimal reserveBytes = settings.PreserveFreeSpaceGb * BytesPerGiB;
        if (available < reserveBytes)
        {
            throw new IOException("The download would use the configured preserved free space.");
        }
    }

    internal static async Task<bool> HasExpectedHashAsync(string path, string expectedSha256, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString yields uppercase digits, hence the case-insensitive comparison with
        // the ticket's value.
        var actual = Convert.ToHexString(hash);
        return actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All changes to the state go through here, so Snapshot never sees a half-applied update.
    /// </summary>
    private void Update(Action<ArtifactDownloadState> update)
    {
        lock (_sync)
        {
            update(_state);
        }
    }

    public void Dispose()
    {
        // Cancellation is requested first, so a running download is told to stop before its token
        // source is disposed.
        _downloadCancellation?.Cancel();
        _downloadCancellation?.Dispose();
        // The instance is also handed out as a hosted service, so the container disposes it twice.
        _downloadCancellation = null;
    }

    private sealed class ArtifactDownloadState
    {
        /// <summary>
        /// A property rather than a shared field, so each read yields a new instance that is safe
        /// to mutate.
        /// </summary>
        public static ArtifactDownloadState Idle => new() { Phase = "Idle" };
        public int? ModelId { get; set; }
        public string? ModelKey { get; set; }
        public string? FileName { get; set; }
        /// <summary>
        /// Moves through Authorizing, Checking storage, Downloading and Verifying, and ends at
        /// Installed, Cancelled or Failed; Cancel sets Cancelling in between.
        /// </summary>
        public string Phase { get; set; } = "Idle";
        public long BytesDownloaded { get; set; }
        public long SizeBytes { get; set; }
        public double BytesPerSecond { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public string? Error { get; set; }
    }
}
