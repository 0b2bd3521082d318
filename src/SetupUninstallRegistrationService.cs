/*
 * Writes and removes a per-user uninstall registry entry under HKEY_CURRENT_USER at the key path
 * given by the caller.
 */
using Microsoft.Win32;

namespace DrareRix;

internal sealed class SetupUninstallRegistrationService : ISetupUninstallRegistrationService
{
    public void Register(SetupOwnedUninstallRegistration registration)
    {
        // CreateSubKey also opens an existing key, so registering again overwrites these values in
        // place.
        using var key = Registry.CurrentUser.CreateSubKey(registration.RegistryKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create uninstall registry key '{registration.RegistryKeyPath}'.");
        key.SetValue("DisplayName", registration.DisplayName, RegistryValueKind.String);
        key.SetValue("DisplayVersion", registration.DisplayVersion, RegistryValueKind.String);
        key.SetValue("Publisher", registration.Publisher, RegistryValueKind.String);
        key.SetValue("InstallLocation", registration.InstallLocation, RegistryValueKind.String);
        key.SetValue("DisplayIcon", registration.DisplayIcon, RegistryValueKind.String);
        key.SetValue("UninstallString", registration.UninstallCommand, RegistryValueKind.String);
        // The same command serves as both the normal and the quiet uninstall string.
        key.SetValue("QuietUninstallString", registration.UninstallCommand, RegistryValueKind.String);
        // Both flags are set to DWORD 1.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public void Remove(string registryKeyPath)
    {
        // The whole subtree is deleted, and a key that does not exist is not treated as an error.
        Registry.CurrentUser.DeleteSubKeyTree(registryKeyPath, throwOnMissingSubKey: false);
    }
}
