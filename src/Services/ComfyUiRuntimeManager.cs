using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

public sealed class ComfyUiHealthClient(HttpClient httpClient)
{
    public Task<bool> IsHealthyAsync(CancellationToken cancellationToken)
        => LlamaCppHealthClient.IsReachableAsync(httpClient, "system_stats", cancellationToken);
}

/// <summary>
/// Starts ComfyUI from its install directory when it is not already answering, and stops the
/// process it started.
/// </summary>
public sealed class ComfyUiRuntimeManager(
    IOptions<ComfyUiOptions> options,
    ComfyUiHealthClient healthClient,
    ILogger<ComfyUiRuntimeManager> logger) : IDisposable
{
    private readonly ComfyUiOptions _options = options.Value;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Process? _process;
    private DateTimeOffset? _startedAt;

    public async Task EnsureReadyAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (await healthClient.IsHealthyAsync(cancellationToken))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_options.InstallDirectory))
            {
                throw new InvalidOperationException("ComfyUi:InstallDirectory is not set, and ComfyUI is not running.");
            }

            var mainScript = Path.Combine(_options.InstallDirectory, "main.py");
            if (!File.Exists(mainScript))
            {
                throw new FileNotFoundException("ComfyUI's main.py was not found in the install directory.", mainScript);
            }

            await LlamaCppRuntimeManager.StopProcessAsync(_process, cancellationToken);
            _process = null;
            var address = new Uri(_options.BaseUrl);
            var startInfo = new ProcessStartInfo(_options.PythonPath)
            {
                UseShellExecute = false,
                WorkingDirectory = _options.InstallDirectory
            };
            foreach (var argument in new[] { "main.py", "--listen", address.Host, "--port", address.Port.ToString(CultureInfo.InvariantCulture) })
            {
                startInfo.ArgumentList.Add(argument);
            }

            _process = await LlamaCppRuntimeManager.StartAndWaitAsync(
                startInfo, healthClient.IsHealthyAsync, _options.StartupTimeoutSeconds, "ComfyUI", cancellationToken);
            _startedAt = DateTimeOffset.UtcNow;
            logger.LogInformation("Started ComfyUI from {InstallDirectory}.", _options.InstallDirectory);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await LlamaCppRuntimeManager.StopProcessAsync(_process, cancellationToken);
            _process = null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public object Snapshot() => new
    {
        IsRunning = _process is { HasExited: false },
        ProcessId = _process?.Id,
        _options.InstallDirectory,
        StartedAt = _startedAt
    };

    public void Dispose() => _process?.Kill(entireProcessTree: true);
}
