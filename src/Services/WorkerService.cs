using System.Reflection;
using System.Runtime.InteropServices;
using AIWorkerService.Contracts;
using AIWorkerService.Diagnostics;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

/// <summary>
/// The worker loop: enrolls once, then heartbeats, reports its models, and while the schedule
/// allows, polls for assignments and runs them on the local runtime their model maps to.
/// </summary>
public sealed class WorkerService(
    AgentApiClient api,
    IOptions<AgentOptions> options,
    SystemMonitorService systemMonitor,
    AgentRuntimeState runtimeState,
    AvailabilityScheduler scheduler,
    InferenceRunnerResolver runners,
    ILogger<WorkerService> logger) : BackgroundService
{
    private static readonly TimeSpan _modelReportInterval = TimeSpan.FromMinutes(10);
    private readonly AgentOptions _options = options.Value;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var nextHeartbeat = DateTime.MinValue;
        var nextModelReport = DateTime.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var identity = WorkerState.Identity ?? await EnrollAsync(stoppingToken);
                if (DateTime.UtcNow >= nextHeartbeat)
                {
                    await api.SendHeartbeatAsync(identity, new WorkerHeartbeatRequest
                    {
                        AvailableMemoryMb = systemMonitor.GetAvailableMemoryMb(),
                        State = runtimeState.Snapshot()
                    }, stoppingToken);
                    runtimeState.RecordHeartbeat();
                    nextHeartbeat = DateTime.UtcNow.AddSeconds(_options.HeartbeatIntervalSeconds);
                }

                if (DateTime.UtcNow >= nextModelReport)
                {
                    await ReportModelsAsync(identity, stoppingToken);
                    nextModelReport = DateTime.UtcNow.Add(_modelReportInterval);
                }

                var schedule = await api.GetScheduleAsync(identity, stoppingToken);
                if (!scheduler.IsAvailable(schedule, DateTime.UtcNow, out _))
                {
                    runtimeState.SetPhase(schedule.Status is "Paused" or "Draining" ? schedule.Status : "OutsideSchedule");
                }
                else
                {
                    runtimeState.SetPhase("Polling");
                    var assignment = await api.PollAsync(identity, _options.LeaseSeconds, stoppingToken);
                    if (assignment is not null)
                    {
                        await RunAssignmentAsync(identity, assignment, stoppingToken);
                        continue;
                    }

                    runtimeState.SetPhase("Idle");
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                runtimeState.SetPhase("Error");
                runtimeState.RecordError(exception);
                logger.LogWarning(exception, "The worker loop failed; it retries after a pause.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_options.PollIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task<WorkerIdentity> EnrollAsync(CancellationToken cancellationToken)
    {
        runtimeState.SetPhase("Enrolling");
        var hardware = await systemMonitor.GetHardwareSnapshotAsync(cancellationToken);
        var identity = await api.EnrollAsync(new EnrollWorkerRequest
        {
            WorkerName = string.IsNullOrWhiteSpace(_options.WorkerName) ? Environment.MachineName : _options.WorkerName,
            OperatingSystem = RuntimeInformation.OSDescription,
            OsArchitecture = hardware.Architecture,
            CpuCoreCount = hardware.LogicalProcessorCount,
            TotalMemoryMb = (long)(hardware.TotalSystemRamGb * 1024),
            CountryCode = _options.CountryCode,
            RegionCode = _options.RegionCode,
            AvailabilityZone = _options.AvailabilityZone,
            AgentVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        }, cancellationToken);
        WorkerState.SaveIdentity(identity);
        logger.LogInformation("Enrolled as worker {WorkerId}.", identity.WorkerId);
        return identity;
    }

    /// <summary>
    /// Reports each ready catalogue model, and the inventory of every model the catalogue maps to
    /// a runtime, ready or not.
    /// </summary>
    private async Task ReportModelsAsync(WorkerIdentity identity, CancellationToken cancellationToken)
    {
        var inventory = new List<WorkerLocalModelInventoryItem>();
        foreach (var item in await api.GetModelsAsync(identity, cancellationToken))
        {
            var model = CatalogueModelMapper.ToLocalModel(item);
            if (model is null)
            {
                continue;
            }

            var runner = runners.AvailableRuntimeNames.Contains(RuntimeNames.Normalize(model.RuntimeName))
                ? runners.Resolve(model.RuntimeName)
                : null;
            var available = runner is not null && await runner.IsModelAvailableAsync(model, cancellationToken);
            if (available)
            {
                await api.ReportModelAsync(identity, model.ModelId, new WorkerModelRequest { RuntimeName = runner!.RuntimeName }, cancellationToken);
            }

            inventory.Add(new WorkerLocalModelInventoryItem(
                model.RuntimeName, model.LocalModelName, model.ModelKey, model.ModelId, runner is not null, available));
        }

        await api.ReportLocalModelInventoryAsync(identity, new WorkerLocalModelInventoryRequest(inventory), cancellationToken);
    }

    private async Task RunAssignmentAsync(WorkerIdentity identity, WorkEnvelope assignment, CancellationToken cancellationToken)
    {
        runtimeState.SetPhase("Running", assignment.AssignmentId, assignment.RequestId);
        await api.AcknowledgeAsync(identity, assignment, cancellationToken);
        using var renewal = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var renewTask = RenewWhileRunningAsync(identity, assignment, renewal.Token);
        try
        {
            var item = (await api.GetModelsAsync(identity, cancellationToken)).FirstOrDefault(model => model.ModelId == assignment.ModelId);
            var model = (item is null ? null : CatalogueModelMapper.ToLocalModel(item))
                ?? throw new KeyNotFoundException($"Model {assignment.ModelId} has no artifact that this worker can run.");
            var result = await runners.Resolve(model.RuntimeName).RunAsync(model, assignment, cancellationToken);
            await api.CompleteAsync(identity, assignment, new CompleteAssignmentRequest
            {
                Response = result.Response,
                FinishReason = result.FinishReason,
                PromptTokenCount = result.PromptTokenCount,
                OutputTokenCount = result.OutputTokenCount,
                InferenceDurationMs = result.InferenceDurationMs,
                TokensPerSecond = result.TokensPerSecond
            }, cancellationToken);
            runtimeState.RecordCompletedRequest(assignment.RequestId);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            runtimeState.RecordError(exception);
            logger.LogWarning(exception, "Assignment {AssignmentId} failed.", assignment.AssignmentId);
            await api.FailAsync(identity, assignment, new FailAssignmentRequest
            {
                ErrorCode = exception.GetType().Name,
                ErrorMessage = exception.Message
            }, cancellationToken);
        }
        finally
        {
            await renewal.CancelAsync();
            await renewTask;
            runtimeState.SetPhase("Idle");
        }
    }

    private async Task RenewWhileRunningAsync(WorkerIdentity identity, WorkEnvelope assignment, CancellationToken cancellationToken)
    {
        // Renewing at half the lease leaves time for one failed attempt before it runs out.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.LeaseSeconds / 2));
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, cancellationToken);
                await api.RenewLeaseAsync(identity, assignment, _options.LeaseSeconds, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (HttpRequestException exception)
            {
                logger.LogWarning(exception, "Renewing the lease of assignment {AssignmentId} failed.", assignment.AssignmentId);
            }
        }
    }
}
