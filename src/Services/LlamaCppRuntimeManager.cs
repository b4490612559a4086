using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

public sealed class LlamaCppHealthClient(HttpClient httpClient)
{
    public Task<bool> IsHealthyAsync(CancellationToken cancellationToken)
        => IsReachableAsync(httpClient, "health", cancellationToken);

    /// <summary>
    /// A refused connection or the client's own timeout counts as "not ready", not as an error.
    /// </summary>
    internal static async Task<bool> IsReachableAsync(HttpClient httpClient, string path, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(path, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}

/// <summary>
/// When LlamaCpp:Managed is set, starts llama-server with the downloaded model file and keeps it
/// running for the next request with the same file.
/// </summary>
public sealed class LlamaCppRuntimeManager(
    IOptions<LlamaCppOptions> options,
    LlamaCppHealthClient healthClient,
    LocalUserSettingsStore settingsStore,
    ILogger<LlamaCppRuntimeManager> logger) : IDisposable
{
    private readonly LlamaCppOptions _options = options.Value;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Process? _process;
    private string? _modelPath;
    private DateTimeOffset? _startedAt;

    public async Task<bool> IsModelInstalledAsync(LocalModelOptions model, CancellationToken cancellationToken)
        => File.Exists(await ResolveModelPathAsync(model, cancellationToken));

    public async Task EnsureReadyAsync(LocalModelOptions model, CancellationToken cancellationToken)
    {
        if (!_options.Managed)
        {
            return;
        }

        var modelPath = await ResolveModelPathAsync(model, cancellationToken);
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"The model file for '{model.ModelKey}' is not installed.", modelPath);
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_process is { HasExited: false } && _modelPath == modelPath)
            {
                return;
            }

            await StopProcessAsync(_process, cancellationToken);
            _process = null;
            var address = new Uri(_options.BaseUrl);
            var startInfo = new ProcessStartInfo(_options.ExecutablePath) { UseShellExecute = false };
            foreach (var argument in new[]
                     {
                         "-m", modelPath, "--host", address.Host,
                         "--port", address.Port.ToString(CultureInfo.InvariantCulture), "--alias", model.LocalModelName
                     })
            {
                startInfo.ArgumentList.Add(argument);
            }

            _process = await StartAndWaitAsync(startInfo, healthClient.IsHealthyAsync, _options.StartupTimeoutSeconds, "llama.cpp", cancellationToken);
            _modelPath = modelPath;
            _startedAt = DateTimeOffset.UtcNow;
            logger.LogInformation("Started llama.cpp with {ModelPath}.", modelPath);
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
            await StopProcessAsync(_process, cancellationToken);
            _process = null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public object Snapshot() => new
    {
        _options.Managed,
        IsRunning = _process is { HasExited: false },
        ProcessId = _process?.Id,
        ModelPath = _modelPath,
        StartedAt = _startedAt
    };

    public void Dispose() => _process?.Kill(entireProcessTree: true);

    private async Task<string> ResolveModelPathAsync(LocalModelOptions model, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.LoadAsync(cancellationToken);
        return Path.Combine(settings.ModelDirectory, model.ModelPath ?? model.LocalModelName);
    }

    /// <summary>
    /// Starts the runtime and waits until its health check passes; the process is killed when it
    /// exits early, the timeout passes or the wait is cancelled.
    /// </summary>
    internal static async Task<Process> StartAndWaitAsync(
        ProcessStartInfo startInfo,
        Func<CancellationToken, Task<bool>> isHealthy,
        int timeoutSeconds,
        string runtimeName,
        CancellationToken cancellationToken)
    {
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{runtimeName} could not be started.");
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!await isHealthy(cancellationToken))
            {
                if (process.HasExited)
                {
                    throw new InvalidOperationException($"{runtimeName} exited with code {process.ExitCode} before it was ready.");
                }

                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException($"{runtimeName} was not ready within {timeoutSeconds} seconds.");
                }

                await Task.Delay(250, cancellationToken);
            }

            return process;
        }
        catch
        {
            await StopProcessAsync(process, CancellationToken.None);
            throw;
        }
    }

    internal static async Task StopProcessAsync(Process? process, CancellationToken cancellationToken)
    {
        if (process is null)
        {
            return;
        }

        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(cancellationToken);
        }

        process.Dispose();
    }
}
