using System.ComponentModel.DataAnnotations;

namespace AIWorkerService.Configuration;

public sealed class AgentOptions
{
    [Required]
    public string ApiBaseUrl { get; set; } = string.Empty;

    [Range(1, 600)]
    public int ApiTimeoutSeconds { get; set; } = 30;

    public string? EnrollmentKey { get; set; }

    /// <summary>
    /// Empty means the machine name.
    /// </summary>
    public string WorkerName { get; set; } = string.Empty;

    public string? CountryCode { get; set; }
    public string? RegionCode { get; set; }
    public string? AvailabilityZone { get; set; }
    public int PollIntervalSeconds { get; set; } = 5;
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    public int LeaseSeconds { get; set; } = 120;
}
