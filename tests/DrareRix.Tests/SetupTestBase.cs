/*
 * Provides each test with a fresh temp folder and P-256 key, and builds manifest generation
 * requests for a signed installer release and for a v2 copy-deploy ZIP release. Validate signs a
 * request through the generator and checks the result against a trusted-key map that holds only
 * this key. WritePackage writes the ZIP with its release and install documents and the host
 * binary. The signing key can also be exposed through the developer environment variables, and
 * Program.Main can be run with its console captured. Dispose clears those variables, disposes the
 * key and deletes the folder.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

// Program tests swap the console and the developer variables, which are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrareRix.Tests;

/// <summary>
/// A temp folder, a signing key that only this test trusts, and the requests, packages and Program
/// runs that the tests build on.
/// </summary>
public abstract class SetupTestBase : IDisposable
{
    protected const string KeyId = "test-signing-key";
    protected const string Publisher = "Dallario Test Publisher";
    protected const string Thumbprint = "0123456789ABCDEF0123456789ABCDEF01234567";

    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder under the system temp
    /// directory.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("drarerix-tests-").FullName;
    /// <summary>
    /// A new key per instance means a manifest signed in one test does not verify against another
    /// test's trusted keys.
    /// </summary>
    protected readonly ECDsa SigningKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Each read builds a new map from KeyId to the DER SubjectPublicKeyInfo of this instance's
    /// key.
    /// </summary>
    protected IReadOnlyDictionary<string, byte[]> TrustedKeys =>
        new Dictionary<string, byte[]> { [KeyId] = SigningKey.ExportSubjectPublicKeyInfo() };

    /// <summary>
    /// Each read writes the PKCS#8 PEM into Root and returns its path, so every request built
    /// through InstallerRequest writes this file again.
    /// </summary>
    protected string PrivateKeyPath => WriteFile("signing-key.pem", SigningKey.ExportPkcs8PrivateKeyPem());

    protected string PathOf(string name) => Path.Combine(Root, name);

    protected string WriteFile(string name, string content)
    {
        var path = PathOf(name);
        File.WriteAllText(path, content);
        return path;
    }

    protected SetupManifestGenerationRequest InstallerRequest(string installerPath) => new(
        "drarerix-release.v1",
        1,
        "ES256",
        KeyId,
        installerPath,
        "https://get.dallario.example/Dallario.msi",
        "live",
        "stable",
        "1.2.3",
        7,
        "abc123",
        "Test release",
        null!,
        "2026-12-01T00:00:00.000Z",
        "1.0.0",
        [],
        "windows-x64",
        "Dallario",
        Publisher,
        [Thumbprint],
        PrivateKeyPath);

    /// <summary>
    /// Starts from the installer request with an empty installer path and overrides the schema,
    /// format, URL and package fields; its host file list is what the installer's stop call and the
    /// HostFiles state receive.
    /// </summary>
    protected SetupManifestGenerationRequest PackageRequest(string packagePath) => InstallerRequest(string.Empty) with
    {
        SchemaVersion = "drarerix-release.v2",
        FormatVersion = 2,
        DownloadUrl = "https://get.dallario.example/Dallario.zip",
        PackagePath = packagePath,
        PackageType = "dallario-copydeploy-zip",
        PackageFormatVersion = 1,
        ReleaseManifestFile = "release.json",
        InstallManifestFile = "install.json",
        HostFiles = ["Dallario.exe"],
    };

    /// <summary>
    /// Version.Parse throws on a malformed version, and the defaults use the live channel,
    /// windows-x64, no manifest source and no local sources.
    /// </summary>
    protected static SetupReleaseManifestValidationContext Context(
        string channel = "live",
        Uri? manifestSource = null,
        bool allowLocalSources = false,
        string currentSetupVersion = "1.0.0.0") =>
        new(Version.Parse(currentSetupVersion), channel, "windows-x64", manifestSource, allowLocalSources);

    protected SetupReleaseManifestDocument Generate(SetupManifestGenerationRequest request) =>
        new SetupReleaseManifestGenerator().Generate(request);

    /// <summary>
    /// Generates the signed manifest and validates it with the caller's context, or with the
    /// default context when none is given.
    /// </summary>
    protected SetupValidatedManifest Validate(SetupManifestGenerationRequest request, SetupReleaseManifestValidationContext? context = null) =>
        new SetupReleaseManifestValidationService().Validate(Generate(request), TrustedKeys, context ?? Context());

    /// <summary>
    /// The version, channel, build revision, commit and runtime match ReleaseMetadata and the
    /// requests, so the bundled documents agree with the signed manifest.
    /// </summary>
    protected static SetupPackageInstallManifestDocument InstallManifest() => new(
        "drarerix-install.v1",
        1,
        "1.2.3",
        "stable",
        7,
        "abc123",
        "windows-x64",
        "per-user",
        new SetupPackageInstallRoot("LocalApplicationData", "Programs/Dallario"),
        new SetupPackageStartMenu("Dallario", [new SetupPackageShortcut("main", "Dallario", "Dallario.exe")]),
        new SetupPackageMaintenance("DrareRix.exe", "Dallario", "Dallario.exe"),
        ["Dallario.exe"]);

    protected static SetupRuntimeReleaseMetadataDocument ReleaseMetadata() =>
        new("1.2.3", 1, "stable", "production", 7, "abc123", "1.2.3.0", "1.2.3.0", "1.2.3", "windows-x64");

    /// <summary>Writes a copy-deploy ZIP with both bundled documents, the host and any extra entries.</summary>
    protected string WritePackage(
        SetupPackageInstallManifestDocument? installManifest = null,
        SetupRuntimeReleaseMetadataDocument? releaseMetadata = null,
        params string[] extraEntries)
    {
        // Always the same path; File.Create truncates it, so a second call in the same test
        // replaces the earlier package.
        var path = PathOf("Dallario.zip");
        // The archive owns the file stream, and the ZIP is complete only when the archive is
        // disposed as this method returns.
        using var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        var entries = new Dictionary<string, string>
        {
            ["release.json"] = JsonSerializer.Serialize(releaseMetadata ?? ReleaseMetadata()),
            ["install.json"] = JsonSerializer.Serialize(installManifest ?? InstallManifest()),
            ["Dallario.exe"] = "host binary",
        };
        // Bundled entries are written first in dictionary order, followed by the extras;
        // GetValueOrDefault makes an extra such as "Dallario.dll" contain its own name.
        foreach (var name in entries.Keys.Concat(extraEntries))
        {
            // Disposing the writer closes the entry stream, which must happen before the next
            // entry is created in Create mode.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(entries.GetValueOrDefault(name, name));
        }

        return path;
    }

    /// <summary>
    /// Lowercase hex of the file's SHA-256 digest.
    /// </summary>
    protected static string Sha256Of(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    protected void TrustSigningKeyThroughDeveloperVariables()
    {
        Environment.SetEnvironmentVariable(SetupManifestTrustBundleService.DeveloperConfigurationOverrideEnvironmentVariable, "1");
        Environment.SetEnvironmentVariable(SetupManifestTrustBundleService.SigningKeyIdEnvironmentVariable, KeyId);
        Environment.SetEnvironmentVariable(
            SetupManifestTrustBundleService.SigningPublicKeyPemEnvironmentVariable,
            SigningKey.ExportSubjectPublicKeyInfoPem().Replace("\n", "\\n"));
    }

    /// <summary>Runs Program.Main as the executable would, with its console output captured.</summary>
    protected static async Task<(int ExitCode, string Output, string Error)> RunProgramAsync(params string[] args)
    {
        // Main is a non-public static async method that returns Task<int>, and the argument array
        // is wrapped so that it arrives as the single args parameter.
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (output, error) = (new StringWriter(), new StringWriter());
        var (originalOutput, originalError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var exitCode = await (Task<int>)main.Invoke(null, [args])!;
            return (exitCode, output.ToString(), error.ToString());
        }
        finally
        {
            // Restored in a finally block because the console is process-wide; a test that throws
            // would otherwise leave output redirected for later tests.
            Console.SetOut(originalOutput);
            Console.SetError(originalError);
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(SetupManifestTrustBundleService.DeveloperConfigurationOverrideEnvironmentVariable, null);
        Environment.SetEnvironmentVariable(SetupManifestTrustBundleService.SigningKeyIdEnvironmentVariable, null);
        Environment.SetEnvironmentVariable(SetupManifestTrustBundleService.SigningPublicKeyPemEnvironmentVariable, null);
        SigningKey.Dispose();
        // Deletes recursively, so everything the tests wrote under Root is removed, including
        // packages, keys and the fake install tree.
        Directory.Delete(Root, recursive: true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>Answers every inspection with one fixed result and records the inspected files.</summary>
internal sealed class FakeAuthenticodeInspector(SetupAuthenticodeInspectionResult result) : ISetupAuthenticodeInspector
{
    public List<string> InspectedFileNames { get; } = [];

    public SetupAuthenticodeInspectionResult Inspect(string path)
    {
        // Only the file name is recorded, so assertions do not depend on the temp folder path.
        InspectedFileNames.Add(Path.GetFileName(path));
        return result;
    }
}
