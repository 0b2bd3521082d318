/*
 * Runs Program.Main end to end through RunProgramAsync and checks the exit code, standard output
 * and standard error. The generate-manifest cases build arguments with GenerateArguments, read the
 * written file back, and validate it against the trusted test key. The validate-only cases use
 * manifests with file download URLs. Each expects every check to pass up to Authenticode, so the
 * message of that last failure shows how far the run got. The last two cases drive the uninstall
 * and deferred-cleanup entry points without touching a real installation.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DrareRix.Tests;

/// <summary>The headless jobs, started through Program.Main with the options the README gives.</summary>
public sealed class ProgramJobTests : SetupTestBase
{
    /// <summary>
    /// The arguments both formats share; payloadOption picks the installer or package path option.
    /// </summary>
    private string[] GenerateArguments(string payloadOption, string payloadPath, string downloadUrl, string outputPath) =>
    [
        "generate-manifest",
        payloadOption, payloadPath,
        "--download-url", downloadUrl,
        "--signing-key-id", KeyId,
        "--signing-private-key-pem-path", PrivateKeyPath,
        "--distribution-channel", "live",
        "--release-channel", "stable",
        "--product-version", "1.2.3",
        "--build-revision", "7",
        "--commit-identity", "abc123",
        "--summary", "Test release",
        "--minimum-setup-version", "1.0.0",
        "--display-name", "Dallario",
        "--required-publisher-name", Publisher,
        "--allowed-signer-thumbprint", Thumbprint,
        "--output-path", outputPath,
    ];

    [Fact]
    public async Task GenerateManifest_Format1_WritesAnInstallerManifestThatValidates()
    {
        var installerPath = WriteFile("Dallario.msi", "msi payload");
        var outputPath = PathOf("out/latest.setup.json");

        var (exitCode, output, error) = await RunProgramAsync(
            GenerateArguments("--installer-path", installerPath, "https://get.dallario.example/Dallario.msi", outputPath));

        // Passing standard error as the message shows why a failed run exited with a non-zero
        // code.
        Assert.True(exitCode == 0, error);
        // On success the job prints only the written path.
        Assert.Equal(outputPath, output.Trim());
        var manifest = JsonSerializer.Deserialize<SetupReleaseManifestDocument>(File.ReadAllText(outputPath))!;
        Assert.Equal("drarerix-release.v1", manifest.SchemaVersion);
        var validated = new SetupReleaseManifestValidationService().Validate(manifest, TrustedKeys, Context());
        Assert.Equal("installer", validated.PayloadKind);
        Assert.Equal(Sha256Of(installerPath), validated.Installer.Sha256);
        Assert.Equal(new FileInfo(installerPath).Length, validated.Installer.SizeBytes);
        // The allow-list is derived from the download URL's host.
        Assert.Equal(["get.dallario.example"], validated.Manifest.SourceHosts);
    }

    [Fact]
    public async Task GenerateManifest_Format2_WritesAPackageManifestThatValidates()
    {
        var packagePath = WritePackage();
        var outputPath = PathOf("package.setup.json");

        // Package-only options are appended after the shared ones.
        var (exitCode, _, error) = await RunProgramAsync(
        [
            .. GenerateArguments("--package-path", packagePath, "https://get.dallario.example/Dallario.zip", outputPath),
            "--package-type", "dallario-copydeploy-zip",
            "--package-format-version", "1",
            "--release-manifest-file", "release.json",
            "--install-manifest-file", "install.json",
            "--host-file", "Dallario.exe",
            "--host-file", "Helper.exe",
        ]);

        Assert.True(exitCode == 0, error);
        var manifest = JsonSerializer.Deserialize<SetupReleaseManifestDocument>(File.ReadAllText(outputPath))!;
        // Package runs produce the v2/2 schema-format pair.
        Assert.Equal(("drarerix-release.v2", 2), (manifest.SchemaVersion, manifest.FormatVersion));
        var validated = new SetupReleaseManifestValidationService().Validate(manifest, TrustedKeys, Context());
        Assert.Equal("package", validated.PayloadKind);
        Assert.Equal(Sha256Of(packagePath), validated.Package.Sha256);
        Assert.Equal(new FileInfo(packagePath).Length, validated.Package.SizeBytes);
        Assert.Equal(["Dallario.exe", "Helper.exe"], validated.Package.HostFiles);
    }

    [Fact]
    public async Task ValidateOnly_InstallerManifest_PassesEveryCheckUpToAuthenticode()
    {
        var installerPath = WriteFile("Dallario.msi", "msi payload");
        var manifestPath = PathOf("installer.setup.json");
        var generator = new SetupReleaseManifestGenerator();
        // A file URL keeps the run offline. Without the developer variables, the signing key would
        // be refused, as the untrusted-signer case shows.
        generator.WriteManifest(generator.Generate(InstallerRequest(installerPath) with { DownloadUrl = new Uri(installerPath).AbsoluteUri }), manifestPath);
        TrustSigningKeyThroughDeveloperVariables();

        var (exitCode, output, error) = await RunProgramAsync("--validate-only", "--manifest-path", manifestPath, "--channel", "live");

        // Signature, channel, minimum version, hosts, size and SHA-256 passed; WinTrust answers last.
        Assert.Equal(1, exitCode);
        Assert.Empty(output);
        Assert.StartsWith("The installer payload does not have a valid Authenticode signature.", error);
        if (!OperatingSystem.IsWindows())
        {
            Assert.Contains("'UnsupportedPlatform'", error);
        }
    }

    [Fact]
    public async Task ValidateOnly_PackageManifest_ChecksTheBundledDocumentsBeforeAuthenticode()
    {
        var packagePath = WritePackage();
        var manifestPath = PathOf("package.setup.json");
        var generator = new SetupReleaseManifestGenerator();
        generator.WriteManifest(generator.Generate(PackageRequest(packagePath) with { DownloadUrl = new Uri(packagePath).AbsoluteUri }), manifestPath);
        TrustSigningKeyThroughDeveloperVariables();

        var (exitCode, _, error) = await RunProgramAsync("--validate-only", "--manifest-path", manifestPath);

        Assert.Equal(1, exitCode);
        // The error names a packaged host, which shows that the bundled documents passed before
        // Authenticode answered.
        Assert.StartsWith("The packaged host file 'Dallario.exe' does not have a valid Authenticode signature.", error);
    }

    [Fact]
    public async Task ValidateOnly_WithoutTheDeveloperKey_RejectsTheUntrustedSigner()
    {
        var installerPath = WriteFile("Dallario.msi", "msi payload");
        var manifestPath = PathOf("installer.setup.json");
        var generator = new SetupReleaseManifestGenerator();
        generator.WriteManifest(generator.Generate(InstallerRequest(installerPath)), manifestPath);

        var (exitCode, _, error) = await RunProgramAsync("--validate-only", "--manifest-path", manifestPath);

        Assert.Equal(1, exitCode);
        // Without the developer variables, only the built-in key is trusted.
        Assert.Contains($"signing key '{KeyId}' is not trusted", error);
    }

    [Fact]
    public async Task Uninstall_FollowedByAPlainToken_StillUninstalls()
    {
        // LocalApplicationData follows XDG_DATA_HOME off Windows; on Windows this run would remove
        // a real installation.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Points LocalApplicationData at the test folder; the finally block restores the previous
        // value for other tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        try
        {
            // Read as a bootstrap run, this would fail on the missing manifest instead.
            var (exitCode, _, error) = await RunProgramAsync("--uninstall", "now", "--manifest-path", PathOf("missing.json"));

            // This message comes from the install-state check, which shows the token after
            // --uninstall did not send the run down another path.
            Assert.Equal(1, exitCode);
            Assert.Equal("No Dallario installation was found for the current user.", error.Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
    }

    [Fact]
    public async Task DeferredCleanup_StartedWithTheSchedulersArguments_DeletesBothRoots()
    {
        var installRoot = Directory.CreateDirectory(PathOf("install")).FullName;
        var maintenanceRoot = Directory.CreateDirectory(PathOf("maintenance")).FullName;
        File.WriteAllText(Path.Combine(installRoot, "Dallario.exe"), "host");
        File.WriteAllText(Path.Combine(maintenanceRoot, "DrareRix.exe"), "setup");
        // The starter records the start info and returns the current process instead of launching
        // a helper. The no-op copy keeps the test from writing a helper executable.
        ProcessStartInfo? helperStart = null;
        var scheduler = new SetupCleanupScheduler(
            PathOf("DrareRix.exe"),
            startInfo =>
            {
                helperStart = startInfo;
                return Process.GetCurrentProcess();
            },
            copyFile: (_, _, _) => { });

        // int.MaxValue is no live process id, so the helper does not wait for an owner.
        scheduler.ScheduleDeferredCleanup(int.MaxValue, installRoot, maintenanceRoot);
        // The recorded arguments are fed back to Program, so the helper's own command line is what
        // gets tested.
        var (exitCode, output, _) = await RunProgramAsync([.. helperStart!.ArgumentList]);

        Assert.Equal(0, exitCode);
        // Both roots are gone afterwards, and the success line is printed.
        Assert.Equal("Drarerix deferred cleanup completed.", output.Trim());
        Assert.False(Directory.Exists(installRoot));
        Assert.False(Directory.Exists(maintenanceRoot));
    }
}
