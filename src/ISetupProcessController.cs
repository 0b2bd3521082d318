using System.Collections.Generic;

namespace DrareRix;

/// <summary>Stops known Dallario processes before the installer overwrites or removes managed files.</summary>
internal interface ISetupProcessController
{
    /// <summary>
    /// The host file names tell which executables under the install root to stop before their files
    /// are replaced.
    /// </summary>
    void StopManagedProcesses(string installRoot, IReadOnlyList<string> hostFiles);
}
