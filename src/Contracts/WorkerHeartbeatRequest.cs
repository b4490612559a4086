/*
 * Holds a worker's load and status figures; every field except the current job count is nullable,
 * so the sender may leave it unset.
 */
namespace AIWorkerService.Contracts;

public sealed class WorkerHeartbeatRequest
{
    public long? AvailableMemoryMb { get; set; }
    public long? AvailableGpuMemoryMb { get; set; }
    public decimal? CpuUtilization { get; set; }
    public decimal? GpuUtilization { get; set; }
    public int CurrentJobCount { get; set; }
    public int? NetworkLatencyMs { get; set; }
    public object? State { get; set; }
}
