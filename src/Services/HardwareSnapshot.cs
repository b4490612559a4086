/*
 * Immutable records with value equality that carry one hardware reading and a compatibility result
 * for a model.
 */
using System;
using System.Collections.Generic;

namespace AIWorkerService.Services
{
    public sealed record HardwareSnapshot(
        int LogicalProcessorCount,
        string Architecture,
        decimal TotalSystemRamGb,
        IReadOnlyList<GpuSnapshot> Gpus,
        DateTimeOffset CheckedAt);

    public sealed record GpuSnapshot(string Name, decimal VramGb);

    /// <summary>
    /// Status is the only string that cannot be null; Reason and the three size and memory figures
    /// may each be null.
    /// </summary>
    public sealed record ModelCompatibility(
        string Status,
        string? Reason,
        decimal? EstimatedSizeGb,
        decimal? MinimumSystemRamGb,
        decimal? MinimumGpuVramGb);
}
