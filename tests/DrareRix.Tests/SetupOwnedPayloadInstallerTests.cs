/*
 * Runs the package installer against a temp folder, with this test class standing in for all five
 * Windows services that the installer calls. Each service call appends one string to _calls, and
 * the shortcut call also writes a file. The ApplyPackage helper builds a signed, validated
 * manifest for a ZIP that carries an extra Dallario.dll. The install test then checks the files on
 * disk, the exact order of service calls and the JSON install state. The uninstall tests either
 * run after an install or find no state at all.
 */
using System.Text.Json;

namespace DrareRix.Tests;

/// <summary>
/// Package install and uninstall through the installer's internal constructor, with a temp folder
/// behind ISetupEnvironment and recording doubles for the Windows services.
/// </summary>
public sealed class SetupOwnedPayloadInstallerTests : SetupTestBase, ISetupEnvironment, ISetupProcessController, ISetupShortcutService, ISetupUninstallRegistrationService, ISetupCleanupScheduler
{
    /// <summary>
    /// Holds one formatted string per service call, in call order, so a single equality check
    /// covers both the arguments and the sequence.
    /// </summary>
    private readonly List<string> _calls = [];

    public string LocalApplicationDataPath => PathOf("LocalAppData");

    public string StartMenuProgramsPath => PathOf("Programs");

    /// <summary>
    /// Each read rewrites this file, and its content "running setup" is what the install test
    /// expects to find in the copied DrareRix.exe.
    /// </summary>
    public string CurrentExecutablePath => WriteFile("RunningSetup.exe", "running setup");

    /// <summary>
    /// Fixed clock whose 42 milliseconds must appear as ".042Z" in InstalledAtUtc, so the test
    /// checks both millisecond precision and UTC formatting.
    /// </summary>
    public DateTimeOffset UtcNow => new(2026, 12, 13, 8, 30, 15, 42, TimeSpan.Zero);

    /// <summary>
    /// Builds a new installer on each access and passes this object for every service, so no state
    /// carries over through the installer instance between calls.
    /// </summary>
    private SetupOwnedPayloadInstaller Installer => new(this, this, this, this, this);

    /// <summary>
    /// Matches the install manifest's root, LocalApplicationData plus "Programs/Dallario".
    /// </summary>
    private string InstallRoot => Path.Combine(LocalApplicationDataPath, "Programs", "Dallario");

    private string MaintenanceRoot => Path.Combine(LocalApplicationDataPath, "DrareRix", "maintenance");

    private string ShortcutPath => Path.Combine(StartMenuProgramsPath, "Dallario", "Dallario.lnk");

    void ISetupProcessController.StopManagedProcesses(string installRoot, IReadOnlyList<string> hostFiles) =>
        _calls.Add($"stop {installRoot} {string.Join(",", hostFiles)}");

    void ISetupShortcutService.CreateOrUpdateShortcut(string shortcutPath, string targetPath, string workingDirectory, string iconPath, string description)
    {
        _calls.Add($"shortcut {shortcutPath} {targetPath} {workingDirectory} {iconPath} {description}");
        // Writes a real file so the uninstall test can check that the shortcut and its folder are
        // gone.
        File.WriteAllText(shortcutPath, "lnk");
    }

    void ISetupUninstallRegistrationService.Register(SetupOwnedUninstallRegistration registration) => _calls.Add($"register {registration}");

    void ISetupUninstallRegistrationService.Remove(string registryKeyPath) => _calls.Add($"remove {registryKeyPath}");

    /// <summary>
    /// The uninstall test expects the owner process ID to be the test process's own ID.
    /// </summary>
    void ISetupCleanupScheduler.ScheduleDeferredCleanup(int ownerProcessId, string installRoot, string maintenanceRoot) =>
        _calls.Add($"cleanup {ownerProcessId} {installRoot} {maintenanceRoot}");

    private void ApplyPackage()
    {
        // Null documents make WritePackage use its defaults, and "Dallario.dll" becomes an entry
        // whose content is its own name.
        var packagePath = WritePackage(null, null, "Dallario.dll");
        Installer.ApplyPackage(packagePath, Validate(PackageRequest(packagePath)));
    }

    [Fact]
    public void ApplyPackage_InstallsFilesSetupCopyShortcutRegistrationAndState()
    {
        // A host that already holds "older host" shows that the install overwrites it with the
        // package's "host binary".
        Directory.CreateDirectory(InstallRoot);
        File.WriteAllText(Path.Combine(InstallRoot, "Dallario.exe"), "older host");

        ApplyPackage();

        var target = Path.Combine(InstallRoot, "Dallario.exe");
        var installedSetup = Path.Combine(MaintenanceRoot, "DrareRix.exe");
        Assert.Equal("host binary", File.ReadAllText(target));
        Assert.True(File.Exists(Path.Combine(InstallRoot, "Dallario.dll")));
        Assert.Equal("running setup", File.ReadAllText(installedSetup));
        var registration = new SetupOwnedUninstallRegistration(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dallario",
            "Dallario",
            "1.2.3",
            Publisher,
            InstallRoot,
            target,
            $"\"{installedSetup}\" --uninstall");
        // Stop comes before shortcut and shortcut before register; stop receives the request's
        // host file list joined by commas.
        Assert.Equal(
        [
            $"stop {InstallRoot} Dallario.exe",
            $"shortcut {ShortcutPath} {target} {InstallRoot} {target} Dallario",
            $"register {registration}",
        ], _calls);

        var state = JsonSerializer.Deserialize<SetupOwnedInstallStateDocument>(File.ReadAllText(Path.Combine(MaintenanceRoot, "install-state.json")))!;
        Assert.Equal(("drarerix-install-state.v1", 1, "1.2.3", "stable", 7, "abc123"), (state.SchemaVersion, state.FormatVersion, state.ProductVersion, state.ReleaseChannel, state.BuildRevision, state.CommitIdentity));
        Assert.Equal(("windows-x64", "per-user", InstallRoot, MaintenanceRoot, installedSetup), (state.RuntimeIdentifier, state.InstallationScope, state.InstallRoot, state.MaintenanceRoot, state.InstalledSetupPath));
        Assert.Equal(registration.RegistryKeyPath, state.UninstallRegistryKey);
        Assert.Equal(Path.GetDirectoryName(ShortcutPath), state.StartMenuFolderPath);
        Assert.Equal(["Dallario.lnk"], state.ShortcutFileNames);
        Assert.Equal(["Dallario.exe"], state.HostFiles);
        // The order follows WritePackage: the two bundled documents, then the host, then the extra
        // entry.
        Assert.Equal(["release.json", "install.json", "Dallario.exe", "Dallario.dll"], state.PayloadFiles);
        Assert.Equal("2026-12-13T08:30:15.042Z", state.InstalledAtUtc);
    }

    [Fact]
    public void UninstallCurrent_RemovesShortcutsAndRegistrationAndSchedulesCleanup()
    {
        ApplyPackage();
        // Cleared so that only calls made by the uninstall are compared.
        _calls.Clear();

        Installer.UninstallCurrent();

        Assert.False(File.Exists(ShortcutPath));
        // The whole Dallario Start Menu folder must be removed, not only the shortcut.
        Assert.False(Directory.Exists(Path.GetDirectoryName(ShortcutPath)));
        // The roots are handed to the cleanup scheduler with this process's ID; this test does not
        // check whether they are deleted.
        Assert.Equal(
        [
            $"stop {InstallRoot} Dallario.exe",
            @"remove Software\Microsoft\Windows\CurrentVersion\Uninstall\Dallario",
            $"cleanup {Environment.ProcessId} {InstallRoot} {MaintenanceRoot}",
        ], _calls);
    }

    [Fact]
    public void UninstallCurrent_WithoutInstallState_ReportsNoInstallation()
    {
        // Nothing was installed, so there is no install state and the uninstall must fail before
        // it calls any service.
        var exception = Assert.Throws<InvalidOperationException>(() => Installer.UninstallCurrent());

        Assert.Contains("No Dallario installation was found", exception.Message);
        Assert.Empty(_calls);
    }
}
