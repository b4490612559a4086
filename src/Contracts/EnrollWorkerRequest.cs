/*
 * Holds what a worker reports when it enrolls: its name and operating system, optional hardware,
 * location and agent details, and its job capacity.
 */
namespace AIWorkerService.Contracts;

public sealed class EnrollWorkerRequest
{
    public string WorkerName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; }
    public string? OsArchitecture { get; set; }
    public string? CpuModel { get; set; }
    public int? CpuCoreCount { get; set; }
    public long? TotalMemoryMb { get; set; }
    public string? CountryCode { get; set; }
    public string? RegionCode { get; set; }
    public string? AvailabilityZone { get; set; }
    public string? AgentVersion { get; set; }

    /// <summary>
    /// Stays at one when the sender omits it.
    /// </summary>
    public int MaxConcurrentJobs { get; set; } = 1;
}
