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
	string ZipFileName,
	string? OfficialSha256,
	string ExecutableFileName,
	string? ExecutableSha256,
	string? ExpectedSigner,
	bool RequiresElevation,
	long MaxBytes,
	string Provenance,
	Uri? DisplayUri = null,
	IReadOnlyList<UsefulProgramMirror>? Mirrors = null) {
	/// <summary>The official mirrors, or an empty list when none are given.</summary>
	public IReadOnlyList<UsefulProgramMirror> OfficialMirrors => Mirrors ?? [];

	/// <summary>True when the program comes from one of the sources this catalog downloads itself.</summary>
	public bool IsDownloadedByThisCatalog => Source is UsefulProgramSource.Direct or UsefulProgramSource.MediaFirePage or UsefulProgramSource.HwinfoDownloadPage;

	/// <summary>True when an executable hash or a signer organization is pinned for launching the program.</summary>
	public bool HasLaunchAuthority => !string.IsNullOrWhiteSpace(ExecutableSha256)
		|| !string.IsNullOrWhiteSpace(ExpectedSigner);
}
