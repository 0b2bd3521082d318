namespace DrareRix;

/// <summary>Creates or updates Start Menu shortcuts owned by Dallario.</summary>
internal interface ISetupShortcutService
{
    /// <summary>
    /// Must also overwrite an existing shortcut, so running setup again updates it.
    /// </summary>
    void CreateOrUpdateShortcut(string shortcutPath, string targetPath, string workingDirectory, string iconPath, string description);
}
