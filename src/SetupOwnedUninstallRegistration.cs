/*
 * Immutable set of values that make up one per-user uninstall registry entry.
 */
namespace DrareRix;

internal sealed record SetupOwnedUninstallRegistration(
    string RegistryKeyPath,
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string InstallLocation,
    string DisplayIcon,
    string UninstallCommand);
