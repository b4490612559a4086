using AIWorkerService.Contracts;
using AIWorkerService.Diagnostics;

namespace AIWorkerService.Services;

/// <summary>
/// Gathers what the local UI shows, and resolves the identity and models that the admin
/// endpoints act on.
/// </summary>
public sealed class LocalDashboardService(
    LocalUserSettingsStore settingsStore,
    AgentApiClient api,
    AgentRuntimeState runtimeState,
    SystemMonitorService systemMonitor,
    ArtifactDownloadManager artifactDownloads,
    WorkerUpdateService updates,
    LlamaCppRuntimeManager llamaCpp,
    ComfyUiRuntimeManager comfyUi,
    ILogger<LocalDashboardService> logger)
{
    public async Task<object> GetDashboardAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.LoadAsync(cancellationToken);
        var hardware = await systemMonitor.GetHardwareSnapshotAsync(cancellationToken);
        var identity = WorkerState.Identity;
        IReadOnlyList<ModelCatalogueItem> catalogue = [];
        WorkerScheduleResponse? schedule = null;
        WorkerCreditBalance? credits = null;
        string? serverError = null;
        if (identity is not null)
        {
            // The server may be unreachable; the dashboard still shows the local state.
            try
            {
                catalogue = await api.GetModelsAsync(identity, cancellationToken);
                if (settings.LinkedClientId is not null)
                {
                    schedule = await api.GetScheduleAsync(identity, cancellationToken);
                    credits = await api.GetWorkerCreditsAsync(identity, cancellationToken);
                }
            }
            catch (HttpRequestException exception)
            {
                logger.LogWarning(exception, "The dashboard could not read from the server.");
                serverError = exception.Message;
            }
        }

        return new
        {
            Settings = settings,
            WorkerId = identity?.WorkerId,
            WorkerState = runtimeState.Snapshot(),
            Hardware = hardware,
            Models = catalogue.Select(item =>
            {
                var model = CatalogueModelMapper.ToLocalModel(item);
                return new { Catalogue = item, LocalModel = model, Compatibility = CheckCompatibility(model, hardware) };
            }),
            Schedule = schedule,
            Credits = credits,
            ServerError = serverError,
            Download = artifactDownloads.Snapshot(),
            Update = updates.Snapshot(),
            Runtimes = new { LlamaCpp = llamaCpp.Snapshot(), ComfyUi = comfyUi.Snapshot() }
        };
    }

    public async Task<LocalUserSettings> LinkAccountAsync(string apiKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("An account API key is required.", nameof(apiKey));
        }

        var identity = RequireEnrolled();
        var account = await api.VerifyAccountAsync(apiKey.Trim(), cancellationToken);
        await api.LinkWorkerAccountAsync(identity, apiKey.Trim(), cancellationToken);
        return await settingsStore.SetLinkedAccountAsync(account.Email, account.ClientId, cancellationToken);
    }

    public Task<LocalUserSettings> UnlinkAccountAsync(CancellationToken cancellationToken)
        => settingsStore.SetLinkedAccountAsync(null, null, cancellationToken);

    public async Task<LocalModelOptions> ResolveDownloadableModelAsync(int modelId, CancellationToken cancellationToken)
    {
        var identity = RequireEnrolled();
        var catalogue = await api.GetModelsAsync(identity, cancellationToken);
        var item = catalogue.FirstOrDefault(model => model.ModelId == modelId)
            ?? throw new KeyNotFoundException($"Model {modelId} is not in the catalogue.");
        return CatalogueModelMapper.ToLocalModel(item)
            ?? throw new KeyNotFoundException($"Model {modelId} has no artifact that this worker can run.");
    }

    public async Task<WorkerIdentity> RequireIdentityAsync(CancellationToken cancellationToken)
    {
        var identity = RequireEnrolled();
        var settings = await settingsStore.LoadAsync(cancellationToken);
        return settings.LinkedClientId is null
            ? throw new InvalidOperationException("Link an account to this worker first.")
            : identity;
    }

    private static WorkerIdentity RequireEnrolled()
        => WorkerState.Identity ?? throw new InvalidOperationException("This worker is not enrolled yet.");

    private static ModelCompatibility CheckCompatibility(LocalModelOptions? model, HardwareSnapshot hardware)
    {
        if (model is null)
        {
            return new ModelCompatibility("Unsupported", "The artifact names no runtime this worker supports.", null, null, null);
        }

        if (model.MinimumSystemRamGb > hardware.TotalSystemRamGb)
        {
            return new ModelCompatibility(
                "InsufficientMemory",
                $"Needs {model.MinimumSystemRamGb} GB of memory; this machine has {hardware.TotalSystemRamGb} GB.",
                model.EstimatedSizeGb,
                model.MinimumSystemRamGb,
                null);
        }

        return new ModelCompatibility("Compatible", null, model.EstimatedSizeGb, model.MinimumSystemRamGb, null);
    }
}
