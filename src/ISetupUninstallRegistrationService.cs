namespace DrareRix;

/// <summary>Manages Dallario's Windows uninstall registration.</summary>
internal interface ISetupUninstallRegistrationService
{
    void Register(SetupOwnedUninstallRegistration registration);

    /// <summary>
    /// Takes the key path saved from the registration, so removal does not need to rebuild it.
    /// </summary>
    void Remove(string registryKeyPath);
}
