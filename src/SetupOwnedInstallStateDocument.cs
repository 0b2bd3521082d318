/*
 * Describes a single install as an immutable record whose positional properties are serialized
 * under the snake_case JSON names in their System.Text.Json attributes, covering version details,
 * install locations, the uninstall registry key and lists of installed files.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DrareRix;

/// <summary>
/// Only StartMenuFolderPath is declared nullable. Record equality compares the three file-name
/// lists by reference, not by their contents, so two documents deserialized separately are unequal
/// even when they hold identical entries.
/// </summary>
public sealed record SetupOwnedInstallStateDocument(
    [property: JsonPropertyName("schema_version")] string SchemaVersion,
    [property: JsonPropertyName("format_version")] int FormatVersion,
    [property: JsonPropertyName("product_version")] string ProductVersion,
    [property: JsonPropertyName("release_channel")] string ReleaseChannel,
    [property: JsonPropertyName("build_revision")] int BuildRevision,
    [property: JsonPropertyName("commit_identity")] string CommitIdentity,
    [property: JsonPropertyName("runtime_identifier")] string RuntimeIdentifier,
    [property: JsonPropertyName("installation_scope")] string InstallationScope,
    [property: JsonPropertyName("install_root")] string InstallRoot,
    [property: JsonPropertyName("maintenance_root")] string MaintenanceRoot,
    [property: JsonPropertyName("installed_setup_path")] string InstalledSetupPath,
    [property: JsonPropertyName("uninstall_registry_key")] string UninstallRegistryKey,
    [property: JsonPropertyName("start_menu_folder_path")] string? StartMenuFolderPath,
    [property: JsonPropertyName("shortcut_file_names")] IReadOnlyList<string> ShortcutFileNames,
    [property: JsonPropertyName("host_files")] IReadOnlyList<string> HostFiles,
    [property: JsonPropertyName("payload_files")] IReadOnlyList<string> PayloadFiles,
    [property: JsonPropertyName("installed_at_utc")] string InstalledAtUtc);
