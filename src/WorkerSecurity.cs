/*
 * Creates the worker state directory and restricts it to the account running the process, then
 * logs that. On Windows it replaces the directory's access list with one full-control entry for
 * the current user; elsewhere it sets the Unix mode to owner read, write and execute only.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Options;

namespace AIWorkerService;

/// <summary>
/// The state directory holds the worker token, so only the current user may read it.
/// </summary>
public static class WorkerSecurity
{
    public static void Configure(IOptions<WorkerStateOptions> options, ILogger logger)
    {
        var directory = options.Value.ResolveStateDirectory();
        Directory.CreateDirectory(directory);

        if (OperatingSystem.IsWindows())
        {
            var user = WindowsIdentity.GetCurrent().User
                ?? throw new InvalidOperationException("The current Windows user has no security identifier.");
            var security = new DirectorySecurity();
            // Protecting the list drops every inherited entry, so the single rule added below is
            // the whole list; its inherit flags carry it to files and subfolders created later.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(
                user,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            new DirectoryInfo(directory).SetAccessControl(security);
        }
        else
        {
            // Mode 0700: group and others get no access, and execute lets the owner enter the
            // directory.
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        logger.LogInformation("Worker state directory {Directory} is restricted to the current user.", directory);
    }
}
