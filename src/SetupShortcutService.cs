namespace DrareRix;

/// <summary>
/// Writes Start Menu .lnk files through the Windows shell's WScript.Shell COM object.
/// </summary>
internal sealed class SetupShortcutService : ISetupShortcutService
{
    public void CreateOrUpdateShortcut(string shortcutPath, string targetPath, string workingDirectory, string iconPath, string description)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("The Windows shell shortcut service is not available.");
        dynamic shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("The Windows shell shortcut service could not be started.");
        // CreateShortcut also opens an existing .lnk, and Save overwrites it, so running setup
        // again updates the shortcut.
        var shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = iconPath;
        shortcut.Description = description;
        shortcut.Save();
    }
}
