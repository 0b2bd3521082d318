/*
 * Defers setup cleanup to a separate process. It copies the running setup executable into a temp
 * subfolder under a fresh name and starts that copy hidden, with a cleanup flag, the owner process
 * id and both roots as arguments. Earlier helper copies are removed where possible before each new
 * copy is made.
 */
using System.Diagnostics;

namespace DrareRix;

internal sealed class SetupCleanupScheduler : ISetupCleanupScheduler
{
    private const string DeferredCleanupArgument = "--complete-deferred-cleanup";

    private readonly string _currentExecutablePath;
    private readonly Func<ProcessStartInfo, Process?> _processStarter;
    private readonly Action<string, string, bool> _copyFile;

    public SetupCleanupScheduler()
        : this(currentExecutablePath: null, processStarter: null, copyFile: null)
    {
    }

    /// <summary>
    /// Each null argument falls back to a default: the current process path, Process.Start and
    /// File.Copy. Construction throws when no path is given and the process path cannot be
    /// resolved.
    /// </summary>
    internal SetupCleanupScheduler(
        string? currentExecutablePath = null,
        Func<ProcessStartInfo, Process?>? processStarter = null,
        Action<string, string, bool>? copyFile = null)
    {
        _currentExecutablePath = currentExecutablePath ?? Environment.ProcessPath
            ?? throw new InvalidOperationException("The current setup executable path could not be resolved for deferred cleanup.");
        _processStarter = processStarter ?? Process.Start;
        _copyFile = copyFile ?? File.Copy;
    }

    public void ScheduleDeferredCleanup(int ownerProcessId, string installRoot, string maintenanceRoot)
    {
        var cleanupDirectory = Path.Combine(Path.GetTempPath(), "DrareRixCleanup");
        Directory.CreateDirectory(cleanupDirectory);
        // The sweep runs before the new copy is made, so the helper created by this call is never
        // among the files it deletes.
        DeleteStaleCleanupHelpers(cleanupDirectory);

        // The N format gives 32 hex digits without dashes, so each helper gets a distinct name
        // that the stale-helper pattern still matches on later runs.
        var helperPath = Path.Combine(cleanupDirectory, $"DrareRixCleanup-{Guid.NewGuid():N}.exe");
        _copyFile(_currentExecutablePath, helperPath, true);

        var startInfo = new ProcessStartInfo
        {
            FileName = helperPath,
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        startInfo.ArgumentList.Add(DeferredCleanupArgument);
        startInfo.ArgumentList.Add("--owner-pid");
        startInfo.ArgumentList.Add(ownerProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--install-root");
        // GetFullPath resolves a relative root against this process's current directory at
        // scheduling time, so the helper always receives absolute paths.
        startInfo.ArgumentList.Add(Path.GetFullPath(installRoot));
        startInfo.ArgumentList.Add("--maintenance-root");
        startInfo.ArgumentList.Add(Path.GetFullPath(maintenanceRoot));

        // The helper is not waited for, and disposing the Process object only releases its handle.
        // A null result means no process was started and is turned into an exception.
        using var process = _processStarter(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Failed to start deferred setup cleanup.");
        }
    }

    internal static bool IsDeferredCleanupRequest(IReadOnlyList<string> args)
    {
        // The flag is recognised anywhere in the argument list and in any letter case.
        return args.Any(arg => string.Equals(arg, DeferredCleanupArgument, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Failures are swallowed at both levels. A file that is locked or access-denied is skipped,
    /// and an unreadable directory skips the whole sweep, so scheduling goes on either way.
    /// </summary>
    private static void DeleteStaleCleanupHelpers(string cleanupDirectory)
    {
        try
        {
            foreach (var helperPath in Directory.EnumerateFiles(cleanupDirectory, "DrareRixCleanup-*.exe"))
            {
                try
                {
                    File.Delete(helperPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
