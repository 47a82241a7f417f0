/*
 * Defines the installer manifest published by NordeTro: the minimum VMware Workstation version,
 * and the URL and SHA-256 of the VMware installer and of the VM image (.ova). Every member is
 * required, so a manifest that lacks one fails to deserialize.
 */
namespace PelsaRia.Services;

/// <summary>
/// Manifeste de l'installateur, lu depuis du JSON en snake_case
/// (min_vmware_version, vmware_installer, ova).
/// </summary>
public sealed record VmInstallerManifest
{
    public required string MinVmwareVersion { get; init; }
    public required VmInstallerManifestEntry VmwareInstaller { get; init; }
    public required VmInstallerManifestEntry Ova { get; init; }
}

/// <summary>
/// Fichier téléchargeable du manifeste : son URL et son empreinte SHA-256.
/// </summary>
public sealed record VmInstallerManifestEntry
{
    public required string Url { get; init; }
    public required string Sha256 { get; init; }
}
