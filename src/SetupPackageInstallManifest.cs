/*
 * Immutable records for a setup package's install manifest, mapped to snake_case JSON names, so a
 * "known_folder" key fills KnownFolder. The document record nests the install root and Start Menu
 * records beside its version, channel, scope and host fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DrareRix;

/// <summary>
/// The property: target places JsonPropertyName on the generated property, which System.Text.Json
/// uses; otherwise it would sit only on the constructor parameter and the names would not map.
/// </summary>
public sealed record SetupPackageInstallRoot(
    [property: JsonPropertyName("known_folder")] string KnownFolder,
    [property: JsonPropertyName("relative_path")] string RelativePath);

public sealed record SetupPackageStartMenu(
    [property: JsonPropertyName("folder_name")] string FolderName,
    [property: JsonPropertyName("shortcuts")] IReadOnlyList<SetupPackageShortcut> Shortcuts);

/// <summary>
/// FormatVersion and BuildRevision expect JSON numbers, while SchemaVersion and ProductVersion stay
/// strings.
/// </summary>
public sealed record SetupPackageInstallManifestDocument(
    [property: JsonPropertyName("schema_version")] string SchemaVersion,
    [property: JsonPropertyName("format_version")] int FormatVersion,
    [property: JsonPropertyName("product_version")] string ProductVersion,
    [property: JsonPropertyName("release_channel")] string ReleaseChannel,
    [property: JsonPropertyName("build_revision")] int BuildRevision,
    [property: JsonPropertyName("commit_identity")] string CommitIdentity,
    [property: JsonPropertyName("runtime_identifier")] string RuntimeIdentifier,
    [property: JsonPropertyName("installation_scope")] string InstallationScope,
    [property: JsonPropertyName("install_root")] SetupPackageInstallRoot InstallRoot,
    [property: JsonPropertyName("start_menu")] SetupPackageStartMenu StartMenu,
    [property: JsonPropertyName("maintenance")] SetupPackageMaintenance Maintenance,
    [property: JsonPropertyName("hosts")] IReadOnlyList<string> Hosts);
