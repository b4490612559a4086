/*
 * Holds the worker identity in memory behind one lock and keeps it as identity.json in the state
 * directory. Initialize must run first: it fixes the directory, clears any earlier identity and
 * reloads the file if present. SaveIdentity then writes the file and swaps the in-memory copy, and
 * Identity reads that copy under the same lock.
 */
using System.Text.Json;
using AIWorkerService.Contracts;
using Microsoft.Extensions.Options;

namespace AIWorkerService;

/// <summary>
/// Process-wide worker state kept in the state directory: the identity the server issued at
/// enrollment, which holds the worker token.
/// </summary>
public static class WorkerState
{
    private static readonly object _sync = new();
    private static string _stateDirectory = string.Empty;
    private static WorkerIdentity? _identity;

    public static string StateDirectory => _stateDirectory;

    public static WorkerIdentity? Identity
    {
        get { lock (_sync) { return _identity; } }
    }

    public static void Initialize(IOptions<WorkerStateOptions> options, ILogger logger)
    {
        lock (_sync)
        {
            _stateDirectory = options.Value.ResolveStateDirectory();
            Directory.CreateDirectory(_stateDirectory);
            // Cleared first so that a missing or unreadable file leaves no identity from an
            // earlier call.
            _identity = null;
            var path = IdentityPath;
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                _identity = JsonSerializer.Deserialize<WorkerIdentity>(File.ReadAllText(path));
                logger.LogInformation("Loaded worker identity {WorkerId}.", _identity?.WorkerId);
            }
            catch (JsonException exception)
            {
                // A damaged identity file means the worker enrolls again.
                logger.LogWarning(exception, "The worker identity file {Path} could not be read.", path);
            }
        }
    }

    public static void SaveIdentity(WorkerIdentity identity)
    {
        lock (_sync)
        {
            // The file is written before the field is set, so a failed write leaves the previous
            // identity in memory.
            File.WriteAllText(IdentityPath, JsonSerializer.Serialize(identity));
            _identity = identity;
        }
    }

    private static string IdentityPath => Path.Combine(_stateDirectory, "identity.json");
}
