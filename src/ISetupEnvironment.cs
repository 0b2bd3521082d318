using System;

namespace DrareRix;

/// <summary>Describes the current user folders, the running executable path, and clock state.</summary>
internal interface ISetupEnvironment
{
    /// <summary>
    /// Install and Start Menu paths come from here so the setup logic can run against test folders.
    /// </summary>
    string LocalApplicationDataPath { get; }

    string StartMenuProgramsPath { get; }

    string CurrentExecutablePath { get; }

    /// <summary>
    /// The clock is read through this property so tests can supply a fixed time.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
