/*
 * Holds timestamped observations, read from JSON, of a file's source and destination parent
 * directories and of the file's final streams and security, and checks them against a snapshot and
 * the acquired file original. Validate works in stages: the fields are present and the phase
 * timestamps are in order, each evidence object validates itself, the final file material matches
 * the original, the parents are stable and do not conflict, and each observation falls inside its
 * phase. Every failed check throws InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Unknown JSON members make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineFileNamespace
{
	public required int SchemaVersion { get; init; }
	public required string Coverage { get; init; }
	/// <summary>
	/// The four phase timestamps must not decrease: Started ≤ FileStarted ≤ FileEnded ≤ Ended, so
	/// 10, 12, 15, 20 passes while FileEnded 11 with FileStarted 12 fails.
	/// </summary>
	public required long StartedTimestamp { get; init; }
	public required long FileStartedTimestamp { get; init; }
	public required long FileEndedTimestamp { get; init; }
	public required long EndedTimestamp { get; init; }
	public required ApplicationQuarantineSourceParentEvidence SourceBefore { get; init; }
	public required ApplicationQuarantineSourceParentEvidence SourceAfter { get; init; }
	public required ApplicationQuarantineDestinationEvidence DestinationBefore { get; init; }
	public required ApplicationQuarantineDestinationEvidence DestinationAfter { get; init; }
	public required ApplicationQuarantineStreamEvidence FinalStreams { get; init; }
	public required ApplicationQuarantineSecurityEvidence FinalSecurity { get; init; }
	/// <summary>
	/// Coverage must equal this text exactly, compared ordinally.
	/// </summary>
	internal const string AcquiredCoverage = "SourceParentAndDestinationObservationsAroundFileOriginal";
	internal void Validate(ApplicationQuarantineSnapshot item,
		ApplicationQuarantineFileOriginal original)
	{
		ApplicationIniFileBinding binding = original.FileBinding;
		// The null checks run before any evidence member is dereferenced below.
		if (SchemaVersion != 1 || Coverage != AcquiredCoverage ||
			StartedTimestamp < 0 || FileStartedTimestamp < StartedTimestamp ||
			FileEndedTimestamp < FileStartedTimestamp || EndedTimestamp < FileEndedTimestamp ||
			SourceBefore == null || SourceAfter == null || DestinationBefore == null ||
			DestinationAfter == null || original.SecurityEvidence == null ||
			FinalStreams == null || FinalSecurity == null)
		{ throw new InvalidDataException("File namespace coverage or phase intervals are incomplete."); }
		// Each evidence object checks itself against the snapshot paths or the file binding before
		// the cross-comparisons.
		SourceBefore.Validate(item.OriginalPath, binding); SourceAfter.Validate(item.OriginalPath, binding);
		DestinationBefore.Validate(item.QuarantinePath); DestinationAfter.Validate(item.QuarantinePath);
		FinalStreams.Validate(binding); FinalSecurity.Validate(binding);
		FinalSecurity.ValidateStreamInterval(FinalStreams);
		// The final security read must start no earlier than the end of the original's after-read
		// and end by FileEnded. Its descriptor must equal the original's before-descriptor, and
		// the stream entries are compared after sorting by name, so their order in the JSON does
		// not matter.
		if (FinalSecurity.BeforeContent.StartedTimestamp <
			original.SecurityEvidence.AfterContent.EndedTimestamp ||
			FinalSecurity.AfterContent.EndedTimestamp > FileEndedTimestamp ||
			FinalSecurity.BeforeContent.DescriptorBase64 !=
			original.SecurityEvidence.BeforeContent.DescriptorBase64 ||
			!FinalStreams.BeforeContent.Entries.OrderBy(e => e.Name,
				StringComparer.Ordinal).SequenceEqual(original.StreamEvidence.BeforeContent.Entries
					.OrderBy(e => e.Name, StringComparer.Ordinal)))
		{ throw new InvalidDataException(
			"File material changed across namespace preparation or its revalidation is outside the acquired phase."); }
		// Each parent must be the same before and after, with an unchanged descriptor. The
		// destination parent must share the file's context digest and volume serial but not its
		// resource digest. If both parents have the same resource digest, they must be the same
		// parent with the same descriptor.
		if (SourceBefore.Parent != SourceAfter.Parent ||
			DestinationBefore.Parent != DestinationAfter.Parent ||
			SourceBefore.ParentSecurity.BeforeContent.DescriptorBase64 !=
			SourceAfter.ParentSecurity.AfterContent.DescriptorBase64 ||
			DestinationBefore.ParentSecurity.BeforeContent.DescriptorBase64 !=
			DestinationAfter.ParentSecurity.AfterContent.DescriptorBase64 ||
			DestinationBefore.Parent.ContextDigest() != binding.ContextDigest() ||
			DestinationBefore.Parent.VolumeSerialNumber !=
			binding.VolumeSerialNumber ||
			DestinationBefore.Parent.ResourceDigest() == binding.ResourceDigest() ||
			(SourceBefore.Parent.ResourceDigest() ==
			DestinationBefore.Parent.ResourceDigest() &&
			(SourceBefore.Parent != DestinationBefore.Parent ||
			SourceBefore.ParentSecurity.BeforeContent.DescriptorBase64 !=
			DestinationBefore.ParentSecurity.BeforeContent.DescriptorBase64)))
		{ throw new InvalidDataException(
			"File parents changed or conflict in context,volume,identity or security."); }
		// Enforces the sequence: source-before, destination-before, the file, destination-after,
		// source-after. Each observation ends before the next one starts, and all of them lie
		// between Started and Ended.
		if (SourceBefore.ParentSecurity.BeforeContent.StartedTimestamp < StartedTimestamp ||
			SourceBefore.ParentSecurity.AfterContent.EndedTimestamp >
			DestinationBefore.ParentSecurity.BeforeContent.StartedTimestamp ||
			DestinationBefore.ParentSecurity.AfterContent.EndedTimestamp >
			FileStartedTimestamp ||
			original.SecurityEvidence.BeforeContent.StartedTimestamp <
			FileStartedTimestamp ||
			original.SecurityEvidence.AfterContent.EndedTimestamp >
			FileEndedTimestamp ||
			DestinationAfter.ParentSecurity.BeforeContent.StartedTimestamp <
			FileEndedTimestamp ||
			SourceAfter.ParentSecurity.BeforeContent.StartedTimestamp <
			DestinationAfter.ParentSecurity.AfterContent.EndedTimestamp ||
			SourceAfter.ParentSecurity.AfterContent.EndedTimestamp >
			EndedTimestamp)
		{ throw new InvalidDataException(
			"File and parent cohorts are outside their declared acquisition phases."); }
	}
	/// <summary>
	/// Returns fixed text whatever the field values are.
	/// </summary>
	public override string ToString() => "Acquired file namespace observations (not atomic resolution or recovery authority)";
}
/// <summary>
/// Adds the file read and the acquired original to the base observation's timing, failure and
/// snapshot.
/// </summary>
internal sealed record ApplicationQuarantineFileObservation(
	DateTimeOffset StartedAtUtc,
	DateTimeOffset CompletedAtUtc,
	ApplicationIniFileSecurityObservation FileRead,
	ApplicationQuarantineFileOriginal AcquiredFile,
	ApplicationQuarantineAcquisitionFailure? Failure,
	ApplicationQuarantineSnapshot? Original)
	: ApplicationQuarantineObservation(StartedAtUtc, CompletedAtUtc, Failure, Original)
{
	public ApplicationIniFileSecurityObservation? FinalFileRead { get; init; }
}
