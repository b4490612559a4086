using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using AIWorkerService.Services;

namespace AIWorkerService.Diagnostics;

/// <summary>
/// Reads the machine's processors, memory and NVIDIA GPUs for enrollment, heartbeats and model
/// compatibility.
/// </summary>
public sealed class SystemMonitorService
{
    private const decimal BytesPerGb = 1073741824m;

    // The GPUs do not change while the worker runs, so nvidia-smi is asked once.
    private Task<IReadOnlyList<GpuSnapshot>>? _gpus;

    public async Task<HardwareSnapshot> GetHardwareSnapshotAsync(CancellationToken cancellationToken)
    {
        var memory = GC.GetGCMemoryInfo();
        return new HardwareSnapshot(
            Environment.ProcessorCount,
            RuntimeInformation.OSArchitecture.ToString(),
            Math.Round(memory.TotalAvailableMemoryBytes / BytesPerGb, 1),
            await (_gpus ??= ReadGpusAsync(CancellationToken.None)).WaitAsync(cancellationToken),
            DateTimeOffset.UtcNow);
    }

    public long GetAvailableMemoryMb()
    {
        var memory = GC.GetGCMemoryInfo();
        return (memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / (1024 * 1024);
    }

    private static async Task<IReadOnlyList<GpuSnapshot>> ReadGpusAsync(CancellationToken cancellationToken)
    {
        string output;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(
                "nvidia-smi", "--query-gpu=name,memory.total --format=csv,noheader,nounits")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });
            if (process is null)
            {
                return [];
            }

            output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
            {
                return [];
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // nvidia-smi is absent: no NVIDIA GPU or driver.
            return [];
        }

        // Each line is "name, memory in MiB".
        return output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(','))
            .Where(parts => parts.Length == 2 &&
                decimal.TryParse(parts[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            .Select(parts => new GpuSnapshot(
                parts[0].Trim(),
                Math.Round(decimal.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) / 1024m, 1)))
            .ToList();
    }
}
