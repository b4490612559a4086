namespace AIWorkerService.Configuration;

public sealed class WorkerStateOptions
{
    /// <summary>
    /// Empty means LocalApplicationData/AIWorkerService.
    /// </summary>
    public string StateDirectory { get; set; } = string.Empty;

    public string ResolveStateDirectory() => string.IsNullOrWhiteSpace(StateDirectory)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIWorkerService")
        : Path.GetFullPath(StateDirectory);
}

public sealed class WorkerUpdateOptions
{
    public int CheckIntervalHours { get; set; } = 6;

    /// <summary>
    /// Empty means the state directory's "updates" folder.
    /// </summary>
    public string DownloadDirectory { get; set; } = string.Empty;
}

public sealed class LocalModelOptions
{
    public int ModelId { get; set; }
    public string ModelKey { get; set; } = string.Empty;
    public string LocalModelName { get; set; } = string.Empty;
    public string RuntimeName { get; set; } = string.Empty;
    public string? ModelPath { get; set; }
    public decimal? EstimatedSizeGb { get; set; }
    public decimal? MinimumSystemRamGb { get; set; }
    public bool AllowCpuFallback { get; set; }
}
