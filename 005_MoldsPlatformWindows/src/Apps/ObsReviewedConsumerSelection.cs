/*
 * Gathers and checks evidence that an installation's reported executables and the library beside
 * each one match, byte for byte, the pinned release described by the size and hash constants.
 * Observe takes a validated installation observation and derives the expected executable/library
 * path pairs. It reads each file's digest through an injectable reader, re-checks the
 * machine/account context around every read, and packages the frozen reads into
 * ObsReviewedConsumerEvidence. Validate, ValidateEvidence and ValidateDigest recheck such
 * evidence: exact sizes and hashes, contiguous read coverage, unchanged file identity, and
 * timestamps that nest and move forward. SameSelection compares two validated evidence records on
 * their stable fields only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Molds.Platform.Windows.Apps;

internal sealed class ObsReviewedConsumerSelection
{
	/// <summary>
	/// Identity of the pinned release; ProfileId is stamped into every evidence record and required
	/// again by ValidateEvidence.
	/// </summary>
	internal const string ProfileId = "OBS32.0.1-Windows-x64";
	internal const string ReviewedSourceCommit = "0b1229632063a13dfd26cf1cd9dd43431d8c68f6";
	internal const string SourceUrl = "https://github.com/obsproject/obs-studio/tree/0b1229632063a13dfd26cf1cd9dd43431d8c68f6";
	internal const string PackageUrl = "https://github.com/obsproject/obs-studio/releases/download/32.0.1/OBS-Studio-32.0.1-Windows-x64.zip";
	internal const string PackageSha256 = "BAA795D2DB56E54DECE38F20F8A00BA16A4B6192A0F35970AD844B6BD299A806";
	/// <summary>
	/// Expected size and uppercase hex SHA-256 for any path whose file name is exactly obs64.exe;
	/// ValidateDigest(path, ...) selects this pair.
	/// </summary>
	internal const long ExeSize = 5271936L;
	internal const string ExeSha256 = "675ACAB2DF5A6DF55609EFA6EBBADA4B81D93C81BDA26F56780C8F66685F7F0C";
	/// <summary>
	/// Expected size and hash for every other path, in practice the obs.dll that ExpectedPaths
	/// places next to each executable.
	/// </summary>
	internal const long LibrarySize = 1172864L;
	internal const string LibrarySha256 = "83075BF3C0DC2498E4E38123C8B89E994AE8768757711E38B47176D0C94C66D4";
	/// <summary>
	/// Supplies the context, the scope digest and the path resolution that every observation and
	/// piece of evidence must agree with.
	/// </summary>
	private readonly ApplicationFileRecipeRoots _roots;
	/// <summary>
	/// Re-reads the current machine/account context on demand so Check can detect a change partway
	/// through an observation.
	/// </summary>
	private readonly Func<System.Threading.CancellationToken, ApplicationIniFileContext> _context;
	/// <summary>
	/// Digest reader that can be swapped out; Native wires in ReadNativeDigest, other callers can
	/// pass their own delegate.
	/// </summary>
	private readonly Func<string, System.Threading.CancellationToken, Molds.Platform.Windows.Security.WindowsTrustFileDigestRead> _readDigest;
	internal ObsReviewedConsumerSelection(ApplicationFileRecipeRoots roots, Func<System.Threading.CancellationToken, ApplicationIniFileContext> context, Func<string, System.Threading.CancellationToken, Molds.Platform.Windows.Security.WindowsTrustFileDigestRead> readDigest)
	{
		this._roots = roots ?? throw new ArgumentNullException(nameof(roots));
		this._context = context ?? throw new ArgumentNullException(nameof(context));
		this._readDigest = readDigest ?? throw new ArgumentNullException(nameof(readDigest));
	}
	/// <summary>
	/// Builds a selection whose digest reads go through the native read-only open and digest path.
	/// </summary>
	internal static ObsReviewedConsumerSelection Native(ApplicationFileRecipeRoots roots, Func<System.Threading.CancellationToken, ApplicationIniFileContext> context)
	{
		return new ObsReviewedConsumerSelection(roots, context, (Func<string, System.Threading.CancellationToken, Molds.Platform.Windows.Security.WindowsTrustFileDigestRead>)ObsReviewedConsumerSelection.ReadNativeDigest);
	}
	/// <summary>
	/// Opens the file read-only through the trust verifier, refuses any open that failed, threw,
	/// failed cleanup or resolved to a different path than requested, then digests through the held
	/// lease. The final identity check makes sure the file digested is the same one first opened.
	/// The open result is disposed on return, including when an exception is thrown.
	/// </summary>
	internal static Molds.Platform.Windows.Security.WindowsTrustFileDigestRead ReadNativeDigest(string path, System.Threading.CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		using Molds.Platform.Windows.Security.WindowsTrustFileOpenResult windowsTrustFileOpenResult = Molds.Platform.Windows.Security.WindowsTrustVerifier.OpenReadOnlyFile(path, (Molds.Platform.Windows.Security.WindowsTrustVerifier.DriveTypeCall)Molds.Platform.Windows.Security.WindowsTrustVerifier.QueryDriveTypeNative, (Molds.Platform.Windows.Security.WindowsTrustVerifier.OpenReadFileCall)Molds.Platform.Windows.Security.WindowsTrustVerifier.OpenReadFileNative, (Molds.Platform.Windows.Security.WindowsTrustVerifier.FinalPathCall)Molds.Platform.Windows.Security.WindowsTrustVerifier.QueryFinalPathNative, (Molds.Platform.Windows.Security.WindowsTrustVerifier.FileInformationCall)Molds.Platform.Windows.Security.WindowsTrustVerifier.QueryFileInformationNative, token);
		token.ThrowIfCancellationRequested();
		// Any recorded failure stage, exception or cleanup exception counts as a failed hold even
		// when a lease was returned; the report is attached to the exception for diagnosis.
		if (windowsTrustFileOpenResult.Lease == null || !windowsTrustFileOpenResult.Report.NominalPathMatched || windowsTrustFileOpenResult.Report.FailureStage != null || windowsTrustFileOpenResult.Report.ExceptionType != null || windowsTrustFileOpenResult.Report.CleanupExceptionType != null)
		{
			throw new InvalidDataException("The selected OBS binary could not be held read-only.")
			{
				Data =
				{
					["FileOpenReport"] = windowsTrustFileOpenResult.Report
				}
			};
		}
		Molds.Platform.Windows.Security.WindowsTrustFileDigestRead windowsTrustFileDigestRead = windowsTrustFileOpenResult.Lease.ObserveDigest((Molds.Platform.Windows.Security.WindowsTrustVerifier.FileInformationCall)Molds.Platform.Windows.Security.WindowsTrustVerifier.QueryFileInformationNative, (Molds.Platform.Windows.Security.WindowsTrustVerifier.ReadFileRangeCall)Molds.Platform.Windows.Security.WindowsTrustVerifier.ReadFileRangeNative, token);
		token.ThrowIfCancellationRequested();
		// The digest's Before state must equal the state captured at open time; a missing initial
		// state is also rejected, so a file replaced between open and digest cannot pass.
		if ((object)windowsTrustFileOpenResult.Report.InitialInformation?.State == null || windowsTrustFileDigestRead.Before?.State != windowsTrustFileOpenResult.Report.InitialInformation.State)
		{
			throw new InvalidDataException("The OBS digest no longer matches its initially held file.");
		}
		return windowsTrustFileDigestRead;
	}
	/// <summary>
	/// Throws unless a freshly read context passes validation and equals the roots' context;
	/// Observe calls it before and after every file read so a context switch mid-run aborts the
	/// whole observation.
	/// </summary>
	private void Check(System.Threading.CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		ApplicationIniFileContext applicationIniFileContext = this._context(token);
		ApplicationIniFileBinding.ValidateContext(applicationIniFileContext);
		if (applicationIniFileContext != this._roots.Context)
		{
			throw new InvalidDataException("The selected OBS machine/account context changed.");
		}
		token.ThrowIfCancellationRequested();
	}
	/// <summary>
	/// Produces evidence for one installation; throws InvalidDataException on any mismatch and
	/// never returns partial evidence. The result is passed back through Validate before return, so
	/// Observe and later validators apply the same rules.
	/// </summary>
	internal ObsReviewedConsumerEvidence Observe(ObsStandardProfileObservation installation, System.Threading.CancellationToken token)
	{
		Check(token);
		long timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
		ArgumentNullException.ThrowIfNull(installation, "installation");
		// The installation is validated with ReviewedConsumer cleared, so the check does not
		// depend on evidence that this method is still building.
		ObsStandardProfileSelection.Validate(installation with
		{
			ReviewedConsumer = null
		});
		// The installation must come from the same context and scope digest as the roots, and its
		// configuration directory must equal the roots' resolution of the per-user
		// application-data path.
		if (installation.Context != this._roots.Context || installation.RootsDigest != this._roots.ScopeDigest || installation.ConfigurationDirectory != this._roots.Resolve("%APPDATA%\\obs-studio"))
		{
			throw new InvalidDataException("OBS consumer correspondence differs from its selected roots.");
		}
		string[] paths = ObsReviewedConsumerSelection.ExpectedPaths(installation);
		List<ObsReviewedConsumerBinary> binaries = new List<ObsReviewedConsumerBinary>(paths.Length);
		foreach (string path in paths)
		{
			Check(token);
			// The stopwatch readings around the reader bracket the interval that the digest's own
			// timestamps must fall inside.
			long readStarted = System.Diagnostics.Stopwatch.GetTimestamp();
			// Freezing before validation copies the step lists, so the checks and the stored
			// evidence both work from the same fixed arrays.
			Molds.Platform.Windows.Security.WindowsTrustFileDigestRead windowsTrustFileDigestRead = FreezeDigest(this._readDigest(path, token));
			long readEnded = System.Diagnostics.Stopwatch.GetTimestamp();
			Check(token);
			ObsReviewedConsumerSelection.ValidateDigest(path, windowsTrustFileDigestRead, readStarted, readEnded);
			binaries.Add(new ObsReviewedConsumerBinary(path, windowsTrustFileDigestRead));
		}
		Check(token);
		ObsReviewedConsumerEvidence obsReviewedConsumerEvidence = new ObsReviewedConsumerEvidence
		{
			SchemaVersion = 1,
			Context = this._roots.Context,
			RootsDigest = this._roots.ScopeDigest,
			ProfileId = ObsReviewedConsumerSelection.ProfileId,
			Layout = ObsLocaleConfigurationLayout.UserConfiguration,
			Binaries = Array.AsReadOnly(binaries.ToArray()),
			StartedTimestamp = timestamp,
			EndedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp()
		};
		ObsReviewedConsumerSelection.Validate(obsReviewedConsumerEvidence, installation);
		return obsReviewedConsumerEvidence;
	}
	/// <summary>
	/// Expands each reported binary into a pair: the binary path, then obs.dll in its directory.
	/// For example, X\bin\64bit\obs64.exe yields [X\bin\64bit\obs64.exe, X\bin\64bit\obs.dll].
	/// Order follows ReportedBinaries, and Validate compares against this exact order.
	/// </summary>
	private static string[] ExpectedPaths(ObsStandardProfileObservation installation)
	{
		IEnumerable<string> source = installation.ReportedBinaries.SelectMany((ApplicationBinaryVersion binary) => new string[2]
		{
			binary.Path,
			System.IO.Path.Combine(System.IO.Path.GetDirectoryName(binary.Path), "obs.dll")
		});
		return source.ToArray();
	}
	/// <summary>
	/// Copies a list into an array after bounding it: null, a Count above maximum, an enumeration
	/// whose length differs from Count, or any null element all throw with the given reason.
	/// Take(maximum + 1) caps enumeration, so a list yielding more than it reports stops one past
	/// the bound and fails the length comparison.
	/// </summary>
	private static T[] Snapshot<T>(IReadOnlyList<T> rows, int maximum, string reason)
	{
		if (rows == null)
		{
			throw new InvalidDataException(reason);
		}
		int count = rows.Count;
		if (count < 0 || count > maximum)
		{
			throw new InvalidDataException(reason);
		}
		T[] array = rows.Take(maximum + 1).ToArray();
		if (array.Length != count || array.Any((T row) => (object)row == null))
		{
			throw new InvalidDataException(reason);
		}
		return array;
	}
	/// <summary>
	/// Returns a copy of the record whose Steps is a bounded, read-only array of at most three
	/// entries.
	/// </summary>
	private static Molds.Platform.Windows.Security.WindowsTrustFileInformationRead FreezeInformation(Molds.Platform.Windows.Security.WindowsTrustFileInformationRead read)
	{
		if (read == null)
		{
			throw new InvalidDataException("OBS binary file information is missing.");
		}
		Molds.Platform.Windows.Security.WindowsTrustInformationStep[] rows = ObsReviewedConsumerSelection.Snapshot<Molds.Platform.Windows.Security.WindowsTrustInformationStep>(read.Steps, 3, "OBS binary file-information steps are incomplete.");
		return read with
		{
			Steps = Array.AsReadOnly(rows)
		};
	}
	/// <summary>
	/// Freezes a digest read and both of its file-information reads. Up to 8192 read steps are
	/// kept, matching the bound ValidateDigest enforces.
	/// </summary>
	internal static Molds.Platform.Windows.Security.WindowsTrustFileDigestRead FreezeDigest(Molds.Platform.Windows.Security.WindowsTrustFileDigestRead read)
	{
		if (read == null)
		{
			throw new InvalidDataException("OBS binary content was not acquired.");
		}
		Molds.Platform.Windows.Security.WindowsTrustPeReadStep[] rows = ObsReviewedConsumerSelection.Snapshot<Molds.Platform.Windows.Security.WindowsTrustPeReadStep>(read.Reads, 8192, "OBS binary digest steps exceed the complete read bound.");
		return read with
		{
			Before = ObsReviewedConsumerSelection.FreezeInformation(read.Before),
			After = ObsReviewedConsumerSelection.FreezeInformation(read.After),
			Reads = Array.AsReadOnly(rows)
		};
	}
	/// <summary>
	/// Requires a complete, uncancelled information read inside [start, end]. The file must not be
	/// a directory or pending deletion, must have a positive end-of-file, a non-negative allocation
	/// size, at least one link, and none of the attribute bits in 0x410.
	/// </summary>
	private static void ValidateInformation(Molds.Platform.Windows.Security.WindowsTrustFileInformationRead read, long start, long end)
	{
		if (read == null || read.State == null || read.FailureStage != null || read.ValidationError != null || read.CancellationObserved || read.StartedTimestamp < start || read.EndedTimestamp < read.StartedTimestamp || read.EndedTimestamp > end || !read.Standard.HasValue || read.Standard.Value.Directory != 0 || read.Standard.Value.DeletePending != 0 || read.Standard.Value.EndOfFile <= 0 || read.Standard.Value.AllocationSize < 0 || read.Standard.Value.NumberOfLinks == 0u || !read.Basic.HasValue || (read.Basic.Value.Attributes & 0x410u) != 0)
		{
			throw new InvalidDataException("OBS binary file identity or interval is incomplete.");
		}
		Molds.Platform.Windows.Security.WindowsTrustInformationStep[] steps = ObsReviewedConsumerSelection.Snapshot<Molds.Platform.Windows.Security.WindowsTrustInformationStep>(read.Steps, 3, "OBS binary file-information steps are incomplete.");
		// Exactly three steps must appear, in the fixed class order 18, 1, 0, each succeeding
		// without error and starting no earlier than the previous step ended.
		int[] expectedClasses = new int[3] { 18, 1, 0 };
		if (steps.Length != expectedClasses.Length)
		{
			throw new InvalidDataException("OBS binary file-information steps are incomplete.");
		}
		long previousEnd = read.StartedTimestamp;
		for (int i = 0; i < steps.Length; i++)
		{
			Molds.Platform.Windows.Security.WindowsTrustInformationStep step = steps[i];
			if (step.InformationClass != expectedClasses[i] || step.NativeResult.GetValueOrDefault() == 0 || step.Win32Error.HasValue || step.ExceptionType != null || !step.BufferIntact || step.StartedTimestamp < previousEnd || step.EndedTimestamp < step.StartedTimestamp || step.EndedTimestamp > read.EndedTimestamp)
			{
				throw new InvalidDataException("OBS binary file-information completion was not observed.");
			}
			previousEnd = step.EndedTimestamp;
		}
	}
	/// <summary>
	/// Chooses the expected size and hash by file name alone, then defers to the general overload.
	/// </summary>
	private static void ValidateDigest(string path, Molds.Platform.Windows.Security.WindowsTrustFileDigestRead read, long start, long end)
	{
		bool isExecutable = System.IO.Path.GetFileName(path) == "obs64.exe";
		long bytes = (isExecutable ? ExeSize : LibrarySize);
		string hash = (isExecutable ? ExeSha256 : LibrarySha256);
		ObsReviewedConsumerSelection.ValidateDigest(read, bytes, hash, start, end);
	}
	/// <summary>
	/// First checks the expected fingerprint itself: a size between 1 byte and 32 MiB, and exactly
	/// 64 uppercase hex characters. Lowercase hex is rejected, so hashes must be compared in
	/// uppercase form.
	/// </summary>
	internal static void ValidateDigest(Molds.Platform.Windows.Security.WindowsTrustFileDigestRead read, long bytes, string hash, long start, long end)
	{
		ArgumentNullException.ThrowIfNull(read, "read");
		if (bytes <= 0 || bytes > 33554432 || hash == null || hash.Length != 64 || hash.Any((char c) => (c < '0' || c > '9') && (c < 'A' || c > 'F')))
		{
			throw new InvalidDataException("The reviewed OBS binary fingerprint is incomplete.");
		}
		// The read must be complete, uncancelled and still holding its handle at return. Requested
		// bytes, acquired bytes and both Before and After lengths must all equal the expected
		// size, the hash must match exactly, and the read must sit inside [start, end].
		if (!read.CompleteFileObserved || read.FailureStage != null || read.ExceptionType != null || read.CancellationObserved || read.HandleClosedAtReturn || read.RequestedBytes != bytes || read.AcquiredBytes != bytes || read.Before == null || read.Before.State?.Length != bytes || read.After == null || read.After.State?.Length != bytes || read.Sha256 != hash || read.StartedTimestamp <= 0 || read.StartedTimestamp < start || read.EndedTimestamp < read.StartedTimestamp || read.EndedTimestamp > end)
		{
			throw new InvalidDataException("OBS binary bytes do not match the complete reviewed release.");
		}
		ObsReviewedConsumerSelection.ValidateInformation(read.Before, read.StartedTimestamp, read.EndedTimestamp);
		ObsReviewedConsumerSelection.ValidateInformation(read.After, read.StartedTimestamp, read.EndedTimestamp);
		Molds.Platform.Windows.Security.WindowsTrustFileInformationRead before = read.Before;
		Molds.Platform.Windows.Security.WindowsTrustFileInformationRead after = read.After;
		// Before and After must report the same creation time; a replaced file with identical
		// length would usually show a different one.
		if (before.Basic.Value.CreationTime != after.Basic.Value.CreationTime)
		{
			throw new InvalidDataException("OBS binary creation metadata changed during acquisition.");
		}
		Molds.Platform.Windows.Security.WindowsTrustPeReadStep[] reads = ObsReviewedConsumerSelection.Snapshot<Molds.Platform.Windows.Security.WindowsTrustPeReadStep>(read.Reads, 8192, "OBS binary digest steps exceed the complete read bound.");
		if (reads.Length == 0)
		{
			throw new InvalidDataException("OBS binary content has no acquired read steps.");
		}
		// Read steps must tile the file from offset 0 with no gaps or overlaps: each step starts
		// at the bytes covered so far, asks for 1 to 65536 bytes without passing the end, and gets
		// back between 1 byte and what it asked for. In time they must run after Before ends and
		// finish before After starts. For the library's 1172864 bytes, full 64 KiB reads give 17
		// steps covering 1114112 bytes and an 18th of 58752 bytes.
		long covered = 0L;
		long endedTimestamp = before.EndedTimestamp;
		foreach (Molds.Platform.Windows.Security.WindowsTrustPeReadStep step in reads)
		{
			if (step.Offset != covered || step.RequestedBytes < 1 || step.RequestedBytes > 65536 || step.RequestedBytes > bytes - covered || step.ReturnedBytes.GetValueOrDefault() <= 0 || step.ReturnedBytes > step.RequestedBytes || step.ExceptionType != null || step.ExceptionHResult.HasValue || step.StartedTimestamp < endedTimestamp || step.EndedTimestamp < step.StartedTimestamp || step.EndedTimestamp > after.StartedTimestamp)
			{
				throw new InvalidDataException("OBS binary digest read coverage or completion is incomplete.");
			}
			covered += step.ReturnedBytes.Value;
			endedTimestamp = step.EndedTimestamp;
		}
		if (covered != bytes || before.EndedTimestamp > after.StartedTimestamp)
		{
			throw new InvalidDataException("OBS binary digest does not cover its entire selected file.");
		}
	}
	/// <summary>
	/// Checks evidence against an installation: the evidence must validate on its own, share the
	/// installation's context and scope digest, and list exactly the ExpectedPaths in the same
	/// order under ordinal comparison.
	/// </summary>
	internal static void Validate(ObsReviewedConsumerEvidence evidence, ObsStandardProfileObservation installation)
	{
		ArgumentNullException.ThrowIfNull(installation, "installation");
		ObsStandardProfileSelection.Validate(installation with
		{
			ReviewedConsumer = null
		});
		ObsReviewedConsumerBinary[] rows = ObsReviewedConsumerSelection.ValidateEvidence(evidence);
		if (evidence.Context != installation.Context || evidence.RootsDigest != installation.RootsDigest)
		{
			throw new InvalidDataException("OBS reviewed-consumer scope differs from its selected installation.");
		}
		string[] paths = ObsReviewedConsumerSelection.ExpectedPaths(installation);
		if (rows.Length != paths.Length || !rows.Select((ObsReviewedConsumerBinary row) => row.Path).SequenceEqual(paths, StringComparer.Ordinal))
		{
			throw new InvalidDataException("OBS reviewed-consumer selection omitted or added a binary.");
		}
	}
	private static ObsReviewedConsumerBinary[] ValidateEvidence(ObsReviewedConsumerEvidence evidence)
	{
		ArgumentNullException.ThrowIfNull(evidence, "evidence");
		ApplicationIniFileBinding.ValidateContext(evidence.Context);
		// The scope digest follows the same rule as the binary hashes: 64 uppercase hex
		// characters.
		if (evidence.SchemaVersion != 1 || evidence.ProfileId != ObsReviewedConsumerSelection.ProfileId || evidence.Layout != ObsLocaleConfigurationLayout.UserConfiguration || evidence.RootsDigest == null || evidence.RootsDigest.Length != 64 || evidence.RootsDigest.Any((char c) => (c < '0' || c > '9') && (c < 'A' || c > 'F')) || evidence.StartedTimestamp <= 0 || evidence.EndedTimestamp < evidence.StartedTimestamp)
		{
			throw new InvalidDataException("OBS reviewed-consumer scope or profile is incomplete.");
		}
		ObsReviewedConsumerBinary[] rows = ObsReviewedConsumerSelection.Snapshot<ObsReviewedConsumerBinary>(evidence.Binaries, 4, "OBS reviewed-consumer binary selection is incomplete.");
		// Rows come in executable/library pairs, so only two or four rows are accepted, meaning
		// one or two installations.
		if (rows.Length != 2 && rows.Length != 4)
		{
			throw new InvalidDataException("OBS reviewed-consumer binary pairs are incomplete.");
		}
		// Each executable path must already be its own final path, end with the expected bin\64bit
		// suffix and belong to a distinct install root, compared case-insensitively. The row after
		// it must be obs.dll in the same directory.
		HashSet<string> installRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < rows.Length; i += 2)
		{
			string path = rows[i].Path;
			if (!Molds.Platform.Windows.Security.WindowsTrustVerifier.TryReadFilePath(path, out string finalPath) || finalPath != path || !path.EndsWith("\\obs-studio\\bin\\64bit\\obs64.exe", StringComparison.Ordinal) || !installRoots.Add(ObsStandardProfileSelection.InstallRoot(path)) || rows[i + 1].Path != System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "obs.dll"))
			{
				throw new InvalidDataException("OBS reviewed-consumer binary pairs differ from their exact installation.");
			}
		}
		// Digest intervals are chained: each binary's read must start no earlier than the previous
		// binary's read ended, and all must fit within the evidence's overall interval.
		long startedTimestamp = evidence.StartedTimestamp;
		foreach (ObsReviewedConsumerBinary obsReviewedConsumerBinary in rows)
		{
			if (obsReviewedConsumerBinary.DigestRead == null)
			{
				throw new InvalidDataException("OBS reviewed binary content is missing.");
			}
			ObsReviewedConsumerSelection.ValidateDigest(obsReviewedConsumerBinary.Path, obsReviewedConsumerBinary.DigestRead, startedTimestamp, evidence.EndedTimestamp);
			startedTimestamp = obsReviewedConsumerBinary.DigestRead.EndedTimestamp;
		}
		return rows;
	}
	/// <summary>
	/// Treats two records as the same selection when their serialized stable fields match: scope,
	/// profile, layout, and for each binary its path, hash, size, Before identity state and
	/// creation time. Timestamps and read steps are left out, so repeated observations of unchanged
	/// files compare equal. Either argument failing ValidateEvidence throws instead of returning
	/// false.
	/// </summary>
	internal static bool SameSelection(ObsReviewedConsumerEvidence a, ObsReviewedConsumerEvidence b)
	{
		static string Material(ObsReviewedConsumerEvidence value, IReadOnlyList<ObsReviewedConsumerBinary> rows)
		{
			return System.Text.Json.JsonSerializer.Serialize(new
			{
				value.SchemaVersion,
				value.Context,
				value.RootsDigest,
				value.ProfileId,
				value.Layout,
				Binaries = rows.Select((ObsReviewedConsumerBinary row) => new
				{
					row.Path,
					row.DigestRead.Sha256,
					row.DigestRead.RequestedBytes,
					Identity = row.DigestRead.Before?.State,
					Creation = row.DigestRead.Before?.Basic?.CreationTime
				})
			});
		}
		ObsReviewedConsumerBinary[] rowsA = ObsReviewedConsumerSelection.ValidateEvidence(a);
		ObsReviewedConsumerBinary[] rowsB = ObsReviewedConsumerSelection.ValidateEvidence(b);
		return Material(a, rowsA) == Material(b, rowsB);
	}
}
