namespace DrareRix;

/// <summary>Schedules cleanup of the install and maintenance directories after the owning process exits.</summary>
internal interface ISetupCleanupScheduler
{
    /// <summary>
    /// Removal waits until the owner process exits, because a running process can still hold files
    /// in those directories.
    /// </summary>
    void ScheduleDeferredCleanup(int ownerProcessId, string installRoot, string maintenanceRoot);
}
