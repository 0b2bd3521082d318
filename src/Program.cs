/*
 * Runs a setup bootstrapper in one of three command-line modes: generating a signed release
 * manifest, a deferred cleanup that deletes install folders after an owning process exits, and a
 * default bootstrap that loads a release manifest, validates it against trusted signing keys,
 * fetches and verifies the payload, then either applies a package or launches an MSI. Arguments
 * are parsed into a case-insensitive map of repeated values, and the single-value getters read the
 * last value. Interactive runs initialize the UI and also show failures in a message box, while
 * the command-line modes only write to standard error. Any exception that reaches Main becomes
 * exit code 1.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace DrareRix;

internal static class Program
{
    /// <summary>
    /// One shared client serves both the remote manifest download and the payload download.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        // The generate-manifest verb is recognized only as the first argument, in any letter case.
        var generateManifestRequested = args.Length > 0 &&
                                        string.Equals(args[0], "generate-manifest", StringComparison.OrdinalIgnoreCase);
        // These two flags are matched anywhere in args, so "--UNINSTALL" also counts; here they
        // only select non-interactive mode, and RunBootstrapAsync acts on them later through
        // HasFlag.
        var validateOnly = args.Any(arg => string.Equals(arg, "--validate-only", StringComparison.OrdinalIgnoreCase));
        var uninstall = args.Any(arg => string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase));
        var cleanupMaintenance = SetupCleanupScheduler.IsDeferredCleanupRequest(args);
        // Any of these modes skips UI initialization, and errors then go only to standard error.
        var isNonInteractiveCliMode = generateManifestRequested || validateOnly || uninstall || cleanupMaintenance;
        if (!isNonInteractiveCliMode)
        {
            ApplicationConfiguration.Initialize();
        }

        try
        {
            if (generateManifestRequested)
            {
                // The verb is dropped so that ParseOptions sees only the options.
                return RunGenerateManifest(args.Skip(1).ToArray());
            }

            if (cleanupMaintenance)
            {
                return RunDeferredCleanup(ParseOptions(args));
            }

            // Uninstall and validate-only runs also take this path and branch inside the
            // bootstrap.
            return await RunBootstrapAsync(args).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Standard error gets the message in every mode; the dialog is an extra for
            // interactive runs.
            Console.Error.WriteLine(exception.Message);
            if (!isNonInteractiveCliMode)
            {
                ShowError(exception.Message);
            }

            return 1;
        }
    }

    /// <summary>
    /// Collects generator settings from the options, builds a request, generates the manifest,
    /// writes it to --output-path and prints that path. A missing required option throws, which
    /// Main turns into exit code 1. --output-path is read only after Generate has run, so its
    /// absence fails late.
    /// </summary>
    private static int RunGenerateManifest(string[] args)
    {
        var options = ParseOptions(args);
        var generator = new SetupReleaseManifestGenerator();
        var generatedPackageContract = !string.IsNullOrWhiteSpace(GetOption(options, "package-path"));
        // Supplying --package-path switches the defaults to the package contract, for example
        // schema "drarerix-release.v2" with format 2 instead of v1 with format 1.
        var schemaVersion = GetOption(options, "schema-version") ?? (generatedPackageContract
            ? "drarerix-release.v2"
            : "drarerix-release.v1");
        var formatVersion = GetInt32Option(options, "format-version") ??
                            (generatedPackageContract
                                ? SetupReleaseManifestSignatureService.SupportedFormatVersionV2
                                : SetupReleaseManifestSignatureService.SupportedFormatVersionV1);
        // The signature algorithm defaults to ES256 when no option is given.
        var signatureAlgorithm = GetOption(options, "signature-algorithm") ??
                                 "ES256";
        var signingKeyId = GetRequiredOption(options, "signing-key-id");
        // An absent installer path becomes an empty string rather than null.
        var installerPath = GetOption(options, "installer-path") ?? string.Empty;
        var downloadUrl = GetRequiredOption(options, "download-url");
        var distributionChannel = GetRequiredOption(options, "distribution-channel");
        var releaseChannel = GetRequiredOption(options, "release-channel");
        var productVersion = GetRequiredOption(options, "product-version");
        // A non-numeric build revision is reported as missing, because GetInt32Option yields null
        // for it.
        var buildRevision = GetRequiredInt32Option(options, "build-revision");
        var commitIdentity = GetRequiredOption(options, "commit-identity");
        var summary = GetRequiredOption(options, "summary");
        var releaseNotesUrl = GetOption(options, "release-notes-url");
        // The default timestamp is the current UTC time with millisecond precision and a literal Z
        // suffix, formatted with the invariant culture.
        var publishedAtUtc = GetOption(options, "published-at-utc") ??
                             DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var minimumSetupVersion = GetRequiredOption(options, "minimum-setup-version");
        // Repeated --source-host options are all kept, with blank values dropped.
        var allowedSourceHosts = GetMany(options, "source-host");
        // The default platform matches the one the bootstrap passes to manifest validation.
        var platformId = GetOption(options, "platform-id") ?? "windows-x64";
        var displayName = GetRequiredOption(options, "display-name");
        var requiredPublisherName = GetRequiredOption(options, "required-publisher-name");
        var allowedSignerThumbprints = GetMany(options, "allowed-signer-thumbprint");
        var signingPrivateKeyPemPath = GetRequiredOption(options, "signing-private-key-pem-path");
        var packagePath = GetOption(options, "package-path");
        var packageType = GetOption(options, "package-type");
        var packageFormatVersion = GetInt32Option(options, "package-format-version");
        var releaseManifestFile = GetOption(options, "release-manifest-file");
        var installManifestFile = GetOption(options, "install-manifest-file");
        var hostFilePaths = GetMany(options, "host-file");
        var request = new SetupManifestGenerationRequest(
            schemaVersion,
            formatVersion,
            signatureAlgorithm,
            signingKeyId,
            installerPath,
            downloadUrl,
            distributionChannel,
            releaseChannel,
            productVersion,
            buildRevision,
            commitIdentity,
            summary,
            releaseNotesUrl,
            publishedAtUtc,
            minimumSetupVersion,
            allowedSourceHosts,
            platformId,
            displayName,
            requiredPublisherName,
            allowedSignerThumbprints,
            signingPrivateKeyPemPath,
            packagePath,
            packageType,
            packageFormatVersion,
            releaseManifestFile,
            installManifestFile,
            hostFilePaths);
        var manifest = generator.Generate(request);
        var outputPath = GetRequiredOption(options, "output-path");
        generator.WriteManifest(manifest, outputPath);
        Console.WriteLine(outputPath);
        return 0;
    }

    /// <summary>
    /// Waits up to 60 seconds for the owner process and then deletes both roots, even if the owner
    /// is still running after the timeout.
    /// </summary>
    private static int RunDeferredCleanup(Dictionary<string, List<string>> options)
    {
        var ownerProcessId = GetRequiredInt32Option(options, "owner-pid");
        // GetFullPath resolves relative roots against the current directory before anything is
        // deleted.
        var installRoot = Path.GetFullPath(GetRequiredOption(options, "install-root"));
        var maintenanceRoot = Path.GetFullPath(GetRequiredOption(options, "maintenance-root"));

        WaitForOwnerProcessExit(ownerProcessId, TimeSpan.FromSeconds(60));
        DeleteDirectoryIfExists(installRoot);
        DeleteDirectoryIfExists(maintenanceRoot);
        DeleteEmptyCleanupDirectory();
        Console.WriteLine("Drarerix deferred cleanup completed.");
        return 0;
    }

    private static async Task<int> RunBootstrapAsync(string[] args)
    {
        var options = ParseOptions(args);
        // Uninstall is handled before any manifest is resolved, so it needs no manifest source or
        // network access.
        if (HasFlag(options, "uninstall"))
        {
            var ownedPayloadInstaller = new SetupOwnedPayloadInstaller();
            ownedPayloadInstaller.UninstallCurrent();
            Console.WriteLine("Drarerix uninstall completed.");
            return 0;
        }

        // Developer overrides allow local sources, permit non-HTTPS payloads and change which
        // signing keys are trusted.
        var developerOverridesEnabled = new SetupManifestTrustBundleService().DeveloperConfigurationOverridesEnabled();
        var manifestSource = ResolveManifestSource(options);
        var manifestSourceUri = TryResolveUri(manifestSource);
        // Local sources are also allowed whenever the manifest source looks like a file.
        var allowLocalSources = developerOverridesEnabled || IsFileLikeManifestSource(manifestSource);

        var manifestJson = await LoadManifestJsonAsync(manifestSource, manifestSourceUri).ConfigureAwait(false);
        // A JSON null literal deserializes to null and is rejected here.
        var manifest = JsonSerializer.Deserialize<SetupReleaseManifestDocument>(manifestJson) ??
                       throw new InvalidOperationException("The setup manifest is empty or invalid.");
        var currentSetupVersion = ResolveCurrentSetupVersion();
        // An explicit --channel wins; otherwise the channel is guessed from the manifest source
        // text.
        var distributionChannel = GetOption(options, "channel") ?? InferDistributionChannel(manifestSource);
        var trustedSigningKeys = new SetupManifestTrustBundleService().ResolveTrustedSigningKeys(developerOverridesEnabled);
        var validationService = new SetupReleaseManifestValidationService();
        var validatedManifest = validationService.Validate(
            manifest,
            trustedSigningKeys,
            new SetupReleaseManifestValidationContext(
                currentSetupVersion,
                distributionChannel,
                "windows-x64",
                manifestSourceUri,
                allowLocalSources));

        // Returns either a local file path or a cached download path under LocalApplicationData.
        var payloadPath = await AcquirePayloadAsync(validatedManifest, developerOverridesEnabled).ConfigureAwait(false);
        // Verification runs again here because a fresh download is checked only at this point, and
        // a cached copy has also passed an earlier check.
        VerifyPayload(payloadPath, validatedManifest);

        // Validate-only stops after verification and prints the verified payload path.
        if (HasFlag(options, "validate-only"))
        {
            Console.WriteLine("Drarerix validation completed successfully.");
            Console.WriteLine(payloadPath);
            return 0;
        }

        ApplyPayload(payloadPath, validatedManifest);
        return 0;
    }

    /// <summary>
    /// A token starting with "--" becomes a key, and the next token is its value unless that token
    /// also starts with "--", in which case the key gets "true". Other tokens are skipped. For
    /// example, "--source-host a --source-host b --validate-only" gives source-host = [a, b] and
    /// validate-only = [true]. A value that itself begins with "--" cannot be passed.
    /// </summary>
    private static Dictionary<string, List<string>> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Length; index++)
        {
            var key = args[index];
            if (!key.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var name = key[2..];
            if (!options.TryGetValue(name, out var values))
            {
                values = new List<string>();
                options[name] = values;
            }

            // Advancing index here consumes the value so that it is not scanned as a key.
            if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                values.Add(args[++index]);
                continue;
            }

            values.Add("true");
        }

        return options;
    }

    private static string GetRequiredOption(Dictionary<string, List<string>> options, string key) =>
        GetOption(options, key) ?? throw new InvalidOperationException($"Missing required option '--{key}'.");

    private static int GetRequiredInt32Option(Dictionary<string, List<string>> options, string key) =>
        GetInt32Option(options, key) ?? throw new InvalidOperationException($"Missing required integer option '--{key}'.");

    /// <summary>
    /// The last occurrence wins, so "--channel beta --channel live" yields "live".
    /// </summary>
    private static string? GetOption(Dictionary<string, List<string>> options, string key) =>
        options.TryGetValue(key, out var values) && values.Count > 0 ? values[^1] : null;

    /// <summary>
    /// An absent option passes null to TryParse, which fails, so the result is null.
    /// </summary>
    private static int? GetInt32Option(Dictionary<string, List<string>> options, string key) =>
        int.TryParse(GetOption(options, key), out var value) ? value : null;

    /// <summary>
    /// Returns every value for a repeatable option, or an empty array when it is absent.
    /// </summary>
    private static IReadOnlyList<string> GetMany(Dictionary<string, List<string>> options, string key) =>
        options.TryGetValue(key, out var values) ? values.Where(static value => !string.IsNullOrWhiteSpace(value)).ToArray() : [];

    /// <summary>
    /// Only presence is checked, so "--validate-only false" still counts as set.
    /// </summary>
    private static bool HasFlag(Dictionary<string, List<string>> options, string key) =>
        options.ContainsKey(key);

    /// <summary>
    /// An explicit path takes precedence over an explicit URL, and both take precedence over the
    /// URL chosen by channel.
    /// </summary>
    private static string ResolveManifestSource(Dictionary<string, List<string>> options)
    {
        var explicitPath = GetOption(options, "manifest-path");
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            return Path.GetFullPath(explicitPath);
        }

        var explicitUrl = GetOption(options, "manifest-url");
        if (!string.IsNullOrWhiteSpace(explicitUrl))
        {
            return explicitUrl.Trim();
        }

        // The channel is trimmed and lowercased, so " Beta " selects the beta URL.
        var distributionChannel = (GetOption(options, "channel") ?? ResolveDefaultDistributionChannel()).Trim().ToLowerInvariant();
        // The dev channel and unknown channels have no built-in URL and throw.
        return distributionChannel switch
        {
            "beta" => "https://beta.dallario.example/latest.setup.json",
            "live" => "https://get.dallario.example/latest.setup.json",
            "test" => "https://beta.dallario.example/latest.setup.json",
            "dev" => throw new InvalidOperationException("Developer setup runs must specify '--manifest-path' or '--manifest-url'."),
            _ => throw new InvalidOperationException($"Unknown setup manifest channel '{distributionChannel}'.")
        };
    }

    /// <summary>
    /// Reads the assembly metadata entry keyed DrareRixDistributionChannel and falls back to "live"
    /// when it is missing or blank.
    /// </summary>
    private static string ResolveDefaultDistributionChannel()
    {
        var metadataAttribute = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "DrareRixDistributionChannel", StringComparison.Ordinal));
        return string.IsNullOrWhiteSpace(metadataAttribute?.Value) ? "live" : metadataAttribute.Value;
    }

    /// <summary>
    /// This is a plain substring test against the beta host name; local paths and every other
    /// source map to "live".
    /// </summary>
    private static string InferDistributionChannel(string manifestSource)
    {
        return manifestSource.Contains("beta.dallario.example", StringComparison.OrdinalIgnoreCase)
            ? "beta"
            : "live";
    }

    /// <summary>
    /// The second check is true whenever the parent directory exists, even if the file itself does
    /// not.
    /// </summary>
    private static bool IsFileLikeManifestSource(string manifestSource)
    {
        return File.Exists(manifestSource) ||
               Directory.Exists(Path.GetDirectoryName(manifestSource) ?? string.Empty) ||
               manifestSource.StartsWith(Uri.UriSchemeFile + ":", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An absolute Windows path such as C:\dir\file.json already parses as a file URI here; a
    /// relative path gets a URI only if the file exists.
    /// </summary>
    private static Uri? TryResolveUri(string manifestSource)
    {
        if (Uri.TryCreate(manifestSource, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri;
        }

        return File.Exists(manifestSource)
            ? new Uri(Path.GetFullPath(manifestSource))
            : null;
    }

    /// <summary>
    /// A non-file URI is fetched over HTTP; otherwise the file URI's local path is read, or the raw
    /// source when no URI was resolved.
    /// </summary>
    private static async Task<string> LoadManifestJsonAsync(string manifestSource, Uri? manifestSourceUri)
    {
        if (manifestSourceUri is not null && !manifestSourceUri.IsFile)
        {
            return await HttpClient.GetStringAsync(manifestSourceUri).ConfigureAwait(false);
        }

        var filePath = manifestSourceUri?.LocalPath ?? manifestSource;
        return await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
    }

    /// <summary>
    /// An assembly without a version is treated as 0.0.0.0.
    /// </summary>
    private static Version ResolveCurrentSetupVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// A file payload is used in place, without copying. Remote payloads must use HTTPS unless
    /// overrides are on, and are cached per product version and release channel.
    /// </summary>
    private static async Task<string> AcquirePayloadAsync(SetupValidatedManifest validatedManifest, bool developerOverridesEnabled)
    {
        if (validatedManifest.PayloadUri.IsFile)
        {
            return Path.GetFullPath(validatedManifest.PayloadUri.LocalPath);
        }

        if (!developerOverridesEnabled && !string.Equals(validatedManifest.PayloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The setup manifest payload must use HTTPS.");
        }

        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrareRix",
            "cache",
            validatedManifest.Manifest.ProductVersion,
            validatedManifest.Manifest.ReleaseChannel);
        Directory.CreateDirectory(cacheDirectory);

        // The file name comes from the installer selection first and from the package selection
        // second.
        var payloadPath = Path.Combine(
            cacheDirectory,
            validatedManifest.Installer?.FileName ?? validatedManifest.Package?.FileName ??
            throw new InvalidOperationException("The validated setup payload selection is missing a file name."));

        // A cached file is reused only if it still verifies; only InvalidOperationException
        // triggers a new download, and any other exception propagates.
        if (File.Exists(payloadPath))
        {
            try
            {
                VerifyPayload(payloadPath, validatedManifest);
                return payloadPath;
            }
            catch (InvalidOperationException)
            {
                // Fall through to a fresh download when the cached artifact no longer matches the signed manifest.
            }
        }

        // ResponseHeadersRead streams the body to disk instead of buffering it, and File.Create
        // overwrites any stale cached file.
        using var response = await HttpClient.GetAsync(validatedManifest.PayloadUri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var fileStream = File.Create(payloadPath);
        await responseStream.CopyToAsync(fileStream).ConfigureAwait(false);
        return payloadPath;
    }

    /// <summary>
    /// The package kind uses the package verifier with the whole manifest; every other kind
    /// requires installer metadata.
    /// </summary>
    private static void VerifyPayload(string payloadPath, SetupValidatedManifest validatedManifest)
    {
        if (string.Equals(validatedManifest.PayloadKind, "package", StringComparison.Ordinal))
        {
            new SetupPackageVerificationService().Verify(payloadPath, validatedManifest);
            return;
        }

        if (validatedManifest.Installer is null)
        {
            throw new InvalidOperationException("The validated installer payload selection is missing.");
        }

        new SetupPayloadVerificationService().Verify(payloadPath, validatedManifest.Installer);
    }

    /// <summary>
    /// Packages are installed in-process, and every other payload kind goes to msiexec.
    /// </summary>
    private static void ApplyPayload(string payloadPath, SetupValidatedManifest validatedManifest)
    {
        if (string.Equals(validatedManifest.PayloadKind, "package", StringComparison.Ordinal))
        {
            new SetupOwnedPayloadInstaller().ApplyPackage(payloadPath, validatedManifest);
            return;
        }

        LaunchInstaller(payloadPath);
    }

    private static void LaunchInstaller(string payloadPath)
    {
        // The path is quoted so that paths with spaces survive, and a null process handle is
        // treated as a launch failure.
        if (Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/i \"{payloadPath}\"",
                UseShellExecute = true,
            }) == null)
        {
            throw new InvalidOperationException("Failed to start the MSI installer process.");
        }
    }

    private static void WaitForOwnerProcessExit(int ownerProcessId, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(ownerProcessId);
            // WaitForExit takes milliseconds as an int, so the timeout is clamped to int.MaxValue;
            // the method returns after the timeout whether or not the process has exited.
            process.WaitForExit((int)Math.Min(timeout.TotalMilliseconds, int.MaxValue));
        }
        catch
        {
            // The owner process may already be gone; deferred cleanup should be best-effort.
        }
    }

    /// <summary>
    /// Only IO and access-denied errors are swallowed; any other exception reaches Main.
    /// </summary>
    private static void DeleteDirectoryIfExists(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup; a later cleanup run can retry.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort cleanup; an access-denied path should not break setup.
        }
    }

    /// <summary>
    /// The shared temp cleanup folder is removed only when it is empty, using a non-recursive
    /// delete.
    /// </summary>
    private static void DeleteEmptyCleanupDirectory()
    {
        try
        {
            var cleanupRoot = Path.Combine(Path.GetTempPath(), "DrareRixCleanup");
            if (Directory.Exists(cleanupRoot) && !Directory.EnumerateFileSystemEntries(cleanupRoot).Any())
            {
                Directory.Delete(cleanupRoot);
            }
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    /// <summary>
    /// Called only in interactive mode, after the message has already been written to standard
    /// error.
    /// </summary>
    private static void ShowError(string message)
    {
        MessageBox.Show(
            message,
            "Dallario Installer",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
