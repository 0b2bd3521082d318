namespace DrareRix;

/// <summary>
/// The real user folders, process path and clock behind ISetupEnvironment.
/// </summary>
internal sealed class SetupEnvironment : ISetupEnvironment
{
    public string LocalApplicationDataPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string StartMenuProgramsPath => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    public string CurrentExecutablePath => Environment.ProcessPath
        ?? throw new InvalidOperationException("The current setup executable path could not be resolved.");

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
