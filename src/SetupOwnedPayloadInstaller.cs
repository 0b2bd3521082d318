/*
 * Installs a copy-deploy ZIP package for the current user and later removes it again. ApplyPackage
 * reads the install manifest from the archive and stops the declared hosts. It then extracts every
 * entry under LocalApplicationData and copies the running setup executable into the maintenance
 * folder. Next it creates Start Menu shortcuts and an uninstall registration that points at that
 * copy, and it writes a JSON install state last. UninstallCurrent keeps nothing in memory from
 * ApplyPackage: it reads that state file back, stops the hosts, removes the shortcuts and the
 * registration, and hands deletion of both roots to the cleanup scheduler.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace DrareRix;

/// <summary>
/// Installs a verified copy-deploy package for the current user and removes it again. The install
/// state saved in the maintenance folder tells uninstall what setup put in place.
/// </summary>
internal sealed class SetupOwnedPayloadInstaller
{
    /// <summary>
    /// Schema string and format number are written as a pair into every install state document.
    /// </summary>
    private const string InstallStateSchemaVersion = "drarerix-install-state.v1";
    private const int InstallStateFormatVersion = 1;
    /// <summary>
    /// Recorded in the install state, so uninstall removes the same key that apply registered.
    /// </summary>
    private const string UninstallRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dallario";

    /// <summary>
    /// Process stopping, shortcuts, registration, folder lookup and deferred deletion go through
    /// these seams. Extraction, file copying and the state file are done directly.
    /// </summary>
    private readonly ISetupEnvironment _environment;
    private readonly ISetupProcessController _processController;
    private readonly ISetupShortcutService _shortcutService;
    private readonly ISetupUninstallRegistrationService _uninstallRegistrationService;
    private readonly ISetupCleanupScheduler _cleanupScheduler;

    /// <summary>
    /// The public constructor uses the real Windows services; the internal one lets tests replace
    /// them.
    /// </summary>
    public SetupOwnedPayloadInstaller()
        : this(
            new SetupEnvironment(),
            new SetupProcessController(),
            new SetupShortcutService(),
            new SetupUninstallRegistrationService(),
            new SetupCleanupScheduler())
    {
    }

    /// <summary>
    /// No argument is checked here, so a null collaborator fails only when it is first used.
    /// </summary>
    internal SetupOwnedPayloadInstaller(
        ISetupEnvironment environment,
        ISetupProcessController processController,
        ISetupShortcutService shortcutService,
        ISetupUninstallRegistrationService uninstallRegistrationService,
        ISetupCleanupScheduler cleanupScheduler)
    {
        _environment = environment;
        _processController = processController;
        _shortcutService = shortcutService;
        _uninstallRegistrationService = uninstallRegistrationService;
        _cleanupScheduler = cleanupScheduler;
    }

    /// <summary>
    /// Kept beside Program's DrareRix/cache folder, outside the install root, so the setup copy and
    /// the install state survive a package update.
    /// </summary>
    private string MaintenanceRoot => Path.Combine(_environment.LocalApplicationDataPath, "DrareRix", "maintenance");

    /// <summary>
    /// Lives inside the maintenance root, so the deferred cleanup after uninstall deletes it
    /// together with the setup copy.
    /// </summary>
    private string InstallStatePath => Path.Combine(MaintenanceRoot, "install-state.json");

    /// <summary>
    /// Needs a manifest whose Package selection is set; without one it throws before the archive is
    /// opened. The steps run in order, and the install state is written only if every earlier step
    /// succeeds, so a failure leaves any earlier state file in place.
    /// </summary>
    public void ApplyPackage(string payloadPath, SetupValidatedManifest validatedManifest)
    {
        var package = validatedManifest.Package
            ?? throw new InvalidOperationException("The validated manifest package selection is missing.");
        // The archive stays open to the end, because the entry list is read again when the install
        // state is built.
        using var archive = ZipFile.OpenRead(payloadPath);
        var installManifest = ReadInstallManifest(archive, package.InstallManifestFile);

        // The relative path may use either slash and may start or end with one, as the package
        // verification allows.
        var installRoot = Path.GetFullPath(Path.Combine(
            _environment.LocalApplicationDataPath,
            installManifest.InstallRoot.RelativePath.Replace('\\', '/').Trim('/')));
        var maintenanceRoot = MaintenanceRoot;

        // Running hosts would keep their files locked while they are overwritten.
        _processController.StopManagedProcesses(installRoot, installManifest.Hosts);
        // With overwriteFiles, files from an earlier install are replaced. Extraction never
        // deletes, so files that exist only in the older version stay in place.
        archive.ExtractToDirectory(installRoot, overwriteFiles: true);

        // The folder must exist before the setup copy and the state file are written into it;
        // creating an existing folder does nothing.
        Directory.CreateDirectory(maintenanceRoot);
        var installedSetupPath = Path.Combine(maintenanceRoot, installManifest.Maintenance.InstalledSetupFile);
        // The uninstall command points at this copy, so it keeps working after the originally
        // launched executable is gone. Running setup again replaces the copy.
        File.Copy(_environment.CurrentExecutablePath, installedSetupPath, overwrite: true);

        var startMenuFolderPath = Path.Combine(_environment.StartMenuProgramsPath, installManifest.StartMenu.FolderName);
        Directory.CreateDirectory(startMenuFolderPath);
        var shortcutFileNames = new List<string>();
        foreach (var shortcut in installManifest.StartMenu.Shortcuts)
        {
            // A display name of "Tool" gives "Tool.lnk". Only these recorded names are deleted on
            // uninstall.
            var shortcutFileName = shortcut.DisplayName + ".lnk";
            var targetPath = Path.Combine(installRoot, shortcut.TargetFile);
            // The target file doubles as the icon source, and the install root is used as the
            // working directory.
            _shortcutService.CreateOrUpdateShortcut(
                Path.Combine(startMenuFolderPath, shortcutFileName),
                targetPath,
                installRoot,
                targetPath,
                shortcut.DisplayName);
            shortcutFileNames.Add(shortcutFileName);
        }

        // The setup path is quoted so that a path with spaces stays one argument in the uninstall
        // command.
        _uninstallRegistrationService.Register(new SetupOwnedUninstallRegistration(
            UninstallRegistryKeyPath,
            installManifest.Maintenance.UninstallEntryDisplayName,
            installManifest.ProductVersion,
            package.PublisherPolicy.RequiredSimpleName,
            installRoot,
            Path.Combine(installRoot, installManifest.Maintenance.DisplayIconFile),
            $"\"{installedSetupPath}\" --uninstall"));

        // Holds everything uninstall needs. The entry list records every archive entry name as
        // stored in the ZIP, directories included.
        var installState = new SetupOwnedInstallStateDocument(
            InstallStateSchemaVersion,
            InstallStateFormatVersion,
            installManifest.ProductVersion,
            installManifest.ReleaseChannel,
            installManifest.BuildRevision,
            installManifest.CommitIdentity,
            installManifest.RuntimeIdentifier,
            installManifest.InstallationScope,
            installRoot,
            maintenanceRoot,
            installedSetupPath,
            UninstallRegistryKeyPath,
            startMenuFolderPath,
            shortcutFileNames,
            installManifest.Hosts,
            archive.Entries.Select(entry => entry.FullName).ToArray(),
            _environment.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        // Replaces any earlier state, so only the latest install is remembered.
        File.WriteAllText(InstallStatePath, JsonSerializer.Serialize(installState, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void UninstallCurrent()
    {
        // The absence of the state file alone means "not installed"; the job tests match this
        // exact message.
        if (!File.Exists(InstallStatePath))
        {
            throw new InvalidOperationException("No Dallario installation was found for the current user.");
        }

        // A JSON null literal deserializes to null and is caught here. Malformed JSON makes the
        // serializer throw instead.
        var installState = JsonSerializer.Deserialize<SetupOwnedInstallStateDocument>(File.ReadAllText(InstallStatePath))
            ?? throw new InvalidOperationException("The Dallario install state is empty or invalid.");

        // Hosts are stopped first, so their files are not held open when the roots are deleted
        // later.
        _processController.StopManagedProcesses(installState.InstallRoot, installState.HostFiles);

        var startMenuFolderPath = installState.StartMenuFolderPath;
        // Guards against a state document that lacks the folder path and against a folder the user
        // already removed.
        if (startMenuFolderPath is not null && Directory.Exists(startMenuFolderPath))
        {
            foreach (var shortcutFileName in installState.ShortcutFileNames)
            {
                // Only the shortcut names that apply recorded are removed; a name that is already
                // gone does not stop the loop.
                File.Delete(Path.Combine(startMenuFolderPath, shortcutFileName));
            }

            // The folder is removed only when empty, so files the user added there are kept.
            if (!Directory.EnumerateFileSystemEntries(startMenuFolderPath).Any())
            {
                // A non-recursive delete, which matches the emptiness check above.
                Directory.Delete(startMenuFolderPath);
            }
        }

        _uninstallRegistrationService.Remove(installState.UninstallRegistryKey);
        // The running setup lives in the maintenance root, so both roots are deleted only after
        // this process exits.
        _cleanupScheduler.ScheduleDeferredCleanup(Environment.ProcessId, installState.InstallRoot, installState.MaintenanceRoot);
    }

    /// <summary>
    /// Shares the deserializer with package verification, so install and verification read the
    /// manifest the same way; a missing entry throws with its name.
    /// </summary>
    private static SetupPackageInstallManifestDocument ReadInstallManifest(ZipArchive archive, string installManifestFile)
    {
        var entry = archive.GetEntry(installManifestFile)
            ?? throw new InvalidOperationException($"The packaged install manifest '{installManifestFile}' is missing.");
        return SetupPackageVerificationService.DeserializeInstallManifest(entry);
    }
}
