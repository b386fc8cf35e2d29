/*
 * Reads a preference file through a session, checks its identity and bytes against an expected
 * snapshot, and, if both still match, writes replacement bytes and reads them back. Observe places
 * each byte read between two information reads that Require validates, so a file that changes
 * during the read is rejected. Run opens one session, observes, calls beforeFirstWrite, observes
 * again, then writes, resizes, flushes and reads back, and disposes the session in a finally
 * block. Each step's outcome, failures and information reads are gathered into an immutable result
 * record that is rebuilt with a with expression at each step.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Stage names the step that threw, Type is the exception's type name, and NativeError holds a
/// Win32 code when one can be found.
/// </summary>
internal sealed record ApplicationPreferenceFileFailure(string Stage, string Type, int HResult, int? NativeError);

internal sealed record ApplicationPreferenceFileUpdateResult
{
	internal ApplicationPreferenceFileOutcome Outcome { get; init; }
	internal bool OwnershipNoticeEntered { get; init; }
	internal bool NativeWriteEntered { get; init; }
	internal bool WriteSequenceCompleted { get; init; }
	internal bool ReadbackMatches { get; init; }
	internal IReadOnlyList<string> ReportedCompletedWriteStages { get; init; } = Array.Empty<string>();
	internal bool CancellationAfterEntry { get; init; }
	internal bool DisposeRequested { get; init; }
	internal bool NativeCloseStatusObserved => false;
	internal ApplicationPreferenceFileOriginal? Before { get; init; }
	internal ApplicationPreferenceFileOriginal? After { get; init; }
	internal string? AcquiredContentSha256 { get; init; }
	internal string? ObservedContentSha256 { get; init; }
	internal IReadOnlyList<ApplicationPreferenceFileFailure> Failures { get; init; } = Array.Empty<ApplicationPreferenceFileFailure>();
	internal IReadOnlyList<WindowsTrustFileInformationRead> InformationReads { get; init; } = Array.Empty<WindowsTrustFileInformationRead>();
	/// <summary>
	/// Prints only the outcome, so hashes, file states and failures stay out of text output.
	/// </summary>
	public override string ToString() => $"Preference update: {Outcome}; native admission not granted";
	private bool PrintMembers(System.Text.StringBuilder builder) => false;
}

internal static class ApplicationPreferenceFileUpdate
{
	/// <summary>
	/// 4 * 1024 * 1024 = 4,194,304 bytes. This bounds both the accepted file length and the content
	/// spans passed to Run.
	/// </summary>
	internal const int MaximumContentBytes = 4 * 1024 * 1024;

	/// <summary>
	/// The length check comes first; equal-length buffers are then compared in time that does not
	/// depend on where they differ.
	/// </summary>
	static bool Equal(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
	/// <summary>
	/// Matches on identity and creation time only, so a file keeps matching after its length or
	/// content changes.
	/// </summary>
	static bool SameObject(ApplicationPreferenceFileOriginal a, ApplicationPreferenceFileOriginal b) => a.State.Identity == b.State.Identity && a.CreationTime == b.CreationTime;

	/// <summary>
	/// Turns a raw information read into a snapshot, or throws InvalidDataException. A null read
	/// fails the pattern and also throws.
	/// </summary>
	internal static ApplicationPreferenceFileOriginal Require(WindowsTrustFileInformationRead information)
	{
		// Exactly three steps with information classes 18, 1 and 0 in that order are required. Any
		// step with a damaged buffer, a nonzero native result, or an exception without a Win32
		// error rejects the read.
		if(information is { ValidationError: null, Steps: { Count: 3 } steps } &&
			steps.Select(s => s.InformationClass).SequenceEqual([18, 1, 0]) &&
			!steps.Any(s => !s.BufferIntact || s.NativeResult is not null and not 0 || (s.Win32Error is null && s.ExceptionType is not null)))
		{
			WindowsTrustFileState? state = information.State;
			WindowsTrustBasicInformation? basic = information.Basic;
			WindowsTrustStandardInformation? standard = information.Standard;
			// The file must have one link, must not be a directory or pending deletion, must be 0
			// to MaximumContentBytes long, and must have none of the three masked attribute bits
			// set.
			if(state is not null && basic is { } b && standard is { } s &&
				s.NumberOfLinks == 1 && s.Directory == 0 && s.DeletePending == 0 &&
				state.Length is >= 0 and <= MaximumContentBytes && (b.Attributes & (0x10u | 0x400u | 0x1000u)) == 0)
				return new(state, b.CreationTime);
		}
		throw new InvalidDataException("Preference file identity/material is incomplete or unsupported.");
	}

	/// <summary>
	/// Each information read is recorded, even one that Require then rejects. Cancellation is
	/// checked between every session call.
	/// </summary>
	internal static (ApplicationPreferenceFileOriginal Original, byte[] Content) Observe(IApplicationPreferenceFileSession session, Action<WindowsTrustFileInformationRead> recordInformation, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		WindowsTrustFileInformationRead? before = session.ReadInformation(token);
		if(before is not null) recordInformation(before);
		token.ThrowIfCancellationRequested();
		ApplicationPreferenceFileOriginal original = Require(before);
		token.ThrowIfCancellationRequested();
		// The checked cast cannot overflow, because Require already capped the length at 4 MiB.
		byte[] content = session.ReadExactBytes(checked((int)original.State.Length)) ?? throw new InvalidDataException("Preference bytes were not acquired.");
		if(content.Length != original.State.Length) throw new InvalidDataException("Preference byte acquisition is incomplete.");
		// The returned array is a separate copy of the one the session handed back.
		content = content.ToArray();
		token.ThrowIfCancellationRequested();
		WindowsTrustFileInformationRead? after = session.ReadInformation(token);
		if(after is not null) recordInformation(after);
		token.ThrowIfCancellationRequested();
		ApplicationPreferenceFileOriginal endOriginal = Require(after);
		// A different snapshot after the read means the bytes may not belong to one consistent
		// file state.
		if(original != endOriginal) throw new InvalidDataException("Preference file changed across its read interval.");
		token.ThrowIfCancellationRequested();
		return (endOriginal, content);
	}

	/// <summary>
	/// Returns a result instead of throwing, except for argument errors and a cancellation that
	/// happens before any write.
	/// </summary>
	internal static ApplicationPreferenceFileUpdateResult Run(ApplicationPreferenceFileOriginal expected, ReadOnlySpan<byte> original, ReadOnlySpan<byte> replacement, Func<IApplicationPreferenceFileSession> open, Action beforeFirstWrite, CancellationToken token, Action? nativeEntering = null)
	{
		ArgumentNullException.ThrowIfNull(expected);
		ArgumentNullException.ThrowIfNull(expected.State);
		ArgumentNullException.ThrowIfNull(open);
		ArgumentNullException.ThrowIfNull(beforeFirstWrite);
		// The original content must be exactly as long as the expected snapshot says, for example
		// 120 bytes for a state length of 120.
		if(original.Length > MaximumContentBytes || replacement.Length > MaximumContentBytes || original.Length != expected.State.Length) throw new ArgumentException("Preference content exceeds its exact bounded selection.");
		// Spans cannot be captured by the local functions below, so both contents are copied to
		// arrays.
		byte[] saved = original.ToArray(), wanted = replacement.ToArray();
		token.ThrowIfCancellationRequested();
		IApplicationPreferenceFileSession? opened = null;
		OperationCanceledException? entryCancellation = null;
		ApplicationPreferenceFileUpdateResult result = new();
		ApplicationPreferenceFileUpdateResult F(string stage, Exception e)
		{
			// Uses the Win32Exception code if there is one. Otherwise an HRESULT whose top half is
			// 0x8007 carries a Win32 code in its low 16 bits, so 0x80070005 gives 5.
			int? n = e is System.ComponentModel.Win32Exception w ? w.NativeErrorCode : (e.HResult >>> 16 == 0x8007 ? e.HResult & 0xFFFF : null);
			return result with { Failures = Array.AsReadOnly([.. result.Failures, new ApplicationPreferenceFileFailure(stage, e.GetType().Name, e.HResult, n)]) };
		}
		void Track(WindowsTrustFileInformationRead information) => result = result with { InformationReads = Array.AsReadOnly([.. result.InformationReads, information]) };
		// Requires the full snapshot to equal the expected one, not just the same identity.
		bool Same((ApplicationPreferenceFileOriginal Original, byte[] Content) row) => row.Original == expected && Equal(row.Content, saved);
		try
		{
			opened = open() ?? throw new InvalidDataException("Preference file session was not acquired.");
			var acquired = Observe(opened, Track, token);
			result = result with { Before = acquired.Original, AcquiredContentSha256 = Convert.ToHexString(SHA256.HashData(acquired.Content)) };
			if(!Same(acquired)) result = result with { Outcome = ApplicationPreferenceFileOutcome.OriginalMismatch };
			else if(Equal(saved, wanted)) result = result with { Outcome = ApplicationPreferenceFileOutcome.AlreadyOriginal };
			else
			{
				token.ThrowIfCancellationRequested();
				// This flag is set before the callback runs, so the result shows the callback was
				// reached even if it throws.
				result = result with { OwnershipNoticeEntered = true };
				beforeFirstWrite();
				token.ThrowIfCancellationRequested();
				// Checks again after the callback, because the file may have changed while it ran.
				if(!Same(Observe(opened, Track, token))) result = result with { Outcome = ApplicationPreferenceFileOutcome.OriginalMismatch };
				else
				{
					token.ThrowIfCancellationRequested();
					nativeEntering?.Invoke();
					// From here on, the outcome stays incomplete unless every later check
					// succeeds.
					result = result with { NativeWriteEntered = true, Outcome = ApplicationPreferenceFileOutcome.IncompleteAfterEntry };
					// The stage name is advanced before each step, so a failure is recorded under
					// the step that threw.
					string stage = "WriteContent";
					try
					{
						// Empty replacement content skips the write, leaving SetLength to truncate
						// the file to zero.
						if(replacement.Length != 0) { opened.WriteContent(replacement); Completed(stage); }
						stage = "SetLength";
						// Resizes only when the length changes. For example, 10 original bytes and
						// 6 replacement bytes truncate the file to 6.
						if(replacement.Length != saved.Length) { opened.SetLength(replacement.Length); Completed(stage); }
						stage = "FlushToDisk";
						opened.FlushToDisk();
						Completed(stage);
						result = result with { WriteSequenceCompleted = true };
					}
					catch(Exception e) when(e is not OutOfMemoryException) { result = F(stage, e); }
					try
					{
						// CancellationToken.None lets the readback run even after cancellation, so
						// the written state is always observed.
						var observed = Observe(opened, Track, CancellationToken.None);
						// SameObject is used because the length may legitimately differ from the
						// expected snapshot after the write.
						bool same = SameObject(expected, observed.Original) && Equal(observed.Content, wanted);
						result = result with { After = observed.Original, ReadbackMatches = same, ObservedContentSha256 = Convert.ToHexString(SHA256.HashData(observed.Content)) };
					}
					catch(Exception e) when(e is not OutOfMemoryException) { result = F("Readback", e); }
					// A failure at any stage, including readback, keeps the outcome at
					// IncompleteAfterEntry.
					if(result.WriteSequenceCompleted && result.ReadbackMatches && result.Failures.Count == 0) result = result with { Outcome = ApplicationPreferenceFileOutcome.WrittenAndObserved };
					result = result with { CancellationAfterEntry = token.IsCancellationRequested };
				}
			}
		}
		catch(OperationCanceledException e) when(!result.NativeWriteEntered) { entryCancellation = e; result = F("CancelledBeforeWrite", e); }
		catch(Exception e) when(e is not OutOfMemoryException) { result = F("AcquireOrCompare", e); }
		finally
		{
			if(opened is not null)
			{
				result = result with { DisposeRequested = true };
				// If disposal fails, the outcome drops to IncompleteAfterEntry or NotEntered,
				// depending on whether writing began.
				try { opened.Dispose(); }
				catch(Exception e) when(e is not OutOfMemoryException) { result = F("Dispose", e); result = result with { Outcome = result.NativeWriteEntered ? ApplicationPreferenceFileOutcome.IncompleteAfterEntry : ApplicationPreferenceFileOutcome.NotEntered }; }
			}
		}
		// A cancellation before writing is rethrown with its original stack, but only when it is
		// the sole failure. If disposal also failed, the result is returned instead.
		if(entryCancellation is not null && result.Failures.Count == 1) ExceptionDispatchInfo.Capture(entryCancellation).Throw();
		return result;
		// Appends a stage name only after that stage's session call returns.
		void Completed(string stage) => result = result with { ReportedCompletedWriteStages = Array.AsReadOnly([.. result.ReportedCompletedWriteStages, stage]) };
	}
}
