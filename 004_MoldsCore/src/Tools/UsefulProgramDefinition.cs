using System;
using System.Collections.Generic;

namespace Molds.Core.Tools;

/// <summary>Describes one useful program with its pinned package, download and launch metadata.</summary>
public sealed record UsefulProgramDefinition(
	string Id,
	string DisplayName,
	string Version,
	UsefulProgramSource Source,
	UsefulProgramPackageKind PackageKind,
	IReadOnlyList<Uri> DownloadUris,
	IReadOnlyList<string> ApprovedHosts,
	string PackageFileName,
	string PackageSha256,
	string ExecutableRelativePath,
	string ExecutableSha256,
	string SignerOrganization,
	bool RunAsAdministrator,
	long MaximumPackageBytes,
	string IntegritySource,
	Uri? Referrer = null,
	IReadOnlyList<UsefulProgramMirror>? Mirrors = null) {
	/// <summary>The official mirrors, or an empty list when none are given.</summary>
	public IReadOnlyList<UsefulProgramMirror> OfficialMirrors => Mirrors ?? [];

	/// <summary>True when the program comes from one of the sources this catalog downloads itself.</summary>
	public bool IsDownloadedByThisCatalog => Source is UsefulProgramSource.OnlyOfficePortable or UsefulProgramSource.KeePassPortable or UsefulProgramSource.CryptomatorPortable;

	/// <summary>True when an executable hash or a signer organization is pinned for launching the program.</summary>
	public bool HasLaunchAuthority => !string.IsNullOrWhiteSpace(ExecutableSha256)
		|| !string.IsNullOrWhiteSpace(SignerOrganization);
}
