using System.Text.Json;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

public sealed class LocalUserSettings
{
    public string ModelDirectory { get; set; } = string.Empty;
    public decimal MaximumStorageGb { get; set; } = 100;
    public decimal PreserveFreeSpaceGb { get; set; } = 10;
    public bool StartWithWindows { get; set; }
    public string? AcceptedTermsVersion { get; set; }
    public DateTimeOffset? TermsAcceptedAt { get; set; }
    public string? LinkedAccountEmail { get; set; }
    public long? LinkedClientId { get; set; }
}

/// <summary>
/// Keeps the local user's settings in settings.json in the state directory. Terms and account
/// fields change only through their own methods, never through SaveAsync.
/// </summary>
public sealed class LocalUserSettingsStore
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _stateDirectory;

    public LocalUserSettingsStore(IOptions<WorkerStateOptions> options)
    {
        _stateDirectory = options.Value.ResolveStateDirectory();
    }

    private string SettingsPath => Path.Combine(_stateDirectory, "settings.json");

    public async Task<LocalUserSettings> LoadAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return await ReadAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task<LocalUserSettings> SaveAsync(LocalUserSettings settings, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.ModelDirectory))
        {
            throw new ArgumentException("A model directory is required.", nameof(settings));
        }

        if (settings.MaximumStorageGb <= 0)
        {
            throw new ArgumentException("The storage limit must be greater than zero.", nameof(settings));
        }

        return UpdateAsync(stored =>
        {
            stored.ModelDirectory = settings.ModelDirectory.Trim();
            stored.MaximumStorageGb = settings.MaximumStorageGb;
            stored.PreserveFreeSpaceGb = settings.PreserveFreeSpaceGb;
            stored.StartWithWindows = settings.StartWithWindows;
        }, cancellationToken);
    }

    public Task<LocalUserSettings> AcceptTermsAsync(string version, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentException("A terms version is required.", nameof(version));
        }

        return UpdateAsync(stored =>
        {
            stored.AcceptedTermsVersion = version.Trim();
            stored.TermsAcceptedAt = DateTimeOffset.UtcNow;
        }, cancellationToken);
    }

    /// <summary>
    /// Records the linked account, or clears it when both values are null.
    /// </summary>
    public Task<LocalUserSettings> SetLinkedAccountAsync(string? email, long? clientId, CancellationToken cancellationToken)
        => UpdateAsync(stored =>
        {
            stored.LinkedAccountEmail = email;
            stored.LinkedClientId = clientId;
        }, cancellationToken);

    private async Task<LocalUserSettings> UpdateAsync(Action<LocalUserSettings> update, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var settings = await ReadAsync(cancellationToken);
            update(settings);
            Directory.CreateDirectory(_stateDirectory);
            await File.WriteAllTextAsync(SettingsPath, JsonSerializer.Serialize(settings, _jsonOptions), cancellationToken);
            return settings;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<LocalUserSettings> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(SettingsPath))
        {
            return new LocalUserSettings { ModelDirectory = Path.Combine(_stateDirectory, "models") };
        }

        await using var stream = File.OpenRead(SettingsPath);
        return await JsonSerializer.DeserializeAsync<LocalUserSettings>(stream, _jsonOptions, cancellationToken)
            ?? throw new InvalidDataException("The settings file is empty.");
    }
}
