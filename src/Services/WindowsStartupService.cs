using Microsoft.Win32;

namespace AIWorkerService.Services;

/// <summary>
/// Starts the worker when the current Windows user signs in, through the user's Run key.
/// </summary>
public sealed class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "AIWorkerService";

    public void Apply(bool startWithWindows)
    {
        if (!OperatingSystem.IsWindows())
        {
            if (startWithWindows)
            {
                throw new InvalidOperationException("Start with Windows is only available on Windows.");
            }

            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (startWithWindows)
        {
            var executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("The worker executable path is unknown.");
            key.SetValue(ValueName, $"\"{executable}\"");
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
