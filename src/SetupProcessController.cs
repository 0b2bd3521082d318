/*
 * Stops every running process whose executable is one of the given host files under the install
 * root. Paths are compared in full form and case-insensitively. Each match is asked to close its
 * main window first and is killed with its child processes if it is still running. All errors are
 * ignored per process.
 */
using System.Diagnostics;

namespace DrareRix;

internal sealed class SetupProcessController : ISetupProcessController
{
    public void StopManagedProcesses(string installRoot, IReadOnlyList<string> hostFiles)
    {
        var managedPaths = hostFiles
            .Where(hostFile => !string.IsNullOrWhiteSpace(hostFile))
            .Select(hostFile => Path.GetFullPath(Path.Combine(installRoot, hostFile)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no usable host names there is nothing to match, so the process list is not
        // enumerated at all.
        if (managedPaths.Count == 0)
        {
            return;
        }

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string? processPath;
                try
                {
                    // Reading MainModule throws for processes this one cannot open or that exit
                    // meanwhile. Those processes are skipped instead of ending the scan.
                    processPath = process.MainModule?.FileName;
                }
                catch
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(processPath) || !managedPaths.Contains(Path.GetFullPath(processPath)))
                {
                    continue;
                }

                try
                {
                    if (!process.HasExited)
                    {
                        // CloseMainWindow returns false when there is no main window, so the
                        // polite wait is skipped. One process can take up to about ten seconds
                        // across both waits.
                        if (process.CloseMainWindow())
                        {
                            process.WaitForExit(5000);
                        }

                        if (!process.HasExited)
                        {
                            process.Kill(entireProcessTree: true);
                            process.WaitForExit(5000);
                        }
                    }
                }
                catch
                {
                    // Best-effort close/terminate only.
                }
            }
        }
    }
}
