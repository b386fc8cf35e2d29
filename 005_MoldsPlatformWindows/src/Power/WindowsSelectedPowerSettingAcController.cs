/*
 * Reads and changes the AC index of one power setting in one power scheme, checking every step
 * against a full observation. Each public operation runs through InSession, which takes a
 * non-blocking busy flag, binds the scheme lazily if no fixed scheme was given, opens a fresh
 * session, runs the operation and disposes the session, collecting failures from both steps.
 * Observations come from Capture, which takes two Point readings that must match. Writes and
 * refreshes first require the caller's expected observation to still hold, then read back and
 * compare.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Power;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Power;

/// <summary>Controller for the fixed selected power-setting AC index.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsSelectedPowerSettingAcController : IContextBoundPowerSettingAcController, IPowerSettingAcObservationSelection
{
	/// <summary>
	/// Opens a session for a scheme GUID; InSession calls it once per operation and disposes each
	/// session it gets.
	/// </summary>
	private readonly Func<Guid, ISelectedPowerSettingAcSession> _openSession;
	private readonly Guid _subgroup;
	private readonly Guid _setting;
	private readonly string _pendingReason;
	private readonly string _contextDomain;
	/// <summary>
	/// Null when a fixed scheme was supplied; otherwise InSession calls it once to fill
	/// _selectedScheme.
	/// </summary>
	private readonly Func<Guid>? _readInitialScheme;
	/// <summary>
	/// Guid.Empty means not yet bound; the first InSession call or BindObservationScheme replaces
	/// it.
	/// </summary>
	private Guid _selectedScheme;
	/// <summary>
	/// Busy flag, 1 while an operation runs and 0 otherwise; set by Enter and cleared in finally
	/// blocks.
	/// </summary>
	private int _inOperation;
	/// <summary>
	/// Only the definition constructor assigns this, so ReadRange returns null for every other
	/// construction path.
	/// </summary>
	private readonly Func<(uint First, uint Second)?>? _readRange;
	internal string QualificationPendingReason => _pendingReason;
	/// <summary>Creates a controller bound to a given power scheme.</summary>
	internal WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope scope, Guid selectedSchemeGuid) : this(scope, selectedSchemeGuid, schemeGuid => WindowsPowerPlanReader.OpenSelectedPowerSettingAcSession(scope, schemeGuid))
	{
	}

	/// <summary>Creates a controller that binds to the active scheme on first use.</summary>
	internal WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope scope) : this(scope, WindowsPowerPlanReader.ReadActiveSchemeGuid, schemeGuid => WindowsPowerPlanReader.OpenSelectedPowerSettingAcSession(scope, schemeGuid))
	{
	}

	/// <summary>Creates a controller for a fixed scheme and session opener.</summary>
	private WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope scope, Guid selectedSchemeGuid, Func<Guid, ISelectedPowerSettingAcSession> openSession)
	{
		(_subgroup, _setting, _pendingReason, _contextDomain) = SelectedPowerSettingAcTargets.Get(scope);
		// Guid.Empty is reserved to mean "bind on first use", so a fixed scheme may not use it.
		if (selectedSchemeGuid == Guid.Empty) throw new ArgumentException("A selected power scheme is required.", nameof(selectedSchemeGuid));
		_selectedScheme = selectedSchemeGuid;
		_openSession = openSession ?? throw new ArgumentNullException(nameof(openSession));
	}

	/// <summary>
	/// Leaves _selectedScheme empty, so the first operation reads the initial scheme.
	/// </summary>
	private WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope scope, Func<Guid> readInitialScheme, Func<Guid, ISelectedPowerSettingAcSession> openSession) : this(SelectedPowerSettingAcTargets.Get(scope), readInitialScheme, openSession)
	{
	}
	/// <summary>
	/// Creates a controller for a declared selected power-index definition that binds to the
	/// active scheme on first use and reads the setting's allowed range from Windows.
	/// </summary>
	internal WindowsSelectedPowerSettingAcController(SelectedPowerIndexDefinition definition) : this(SelectedPowerSettingAcTargets.Get(definition), WindowsPowerPlanReader.ReadActiveSchemeGuid, schemeGuid => WindowsPowerPlanReader.OpenSelectedPowerSettingAcSession(definition, schemeGuid))
	{
		// The lambda reads _subgroup and _setting when invoked; the chained constructor has
		// already assigned them by this point.
		_readRange = () => WindowsPowerPlanReader.ReadSelectedValueRange(_subgroup, _setting);
	}

        /// <summary>
        /// Returns null when no range reader was supplied (only the definition constructor
        /// supplies one) or when the setting is an index list rather than a range.
        /// </summary>
        internal (uint First, uint Second)? ReadRange() => _readRange?.Invoke();
	/// <summary>
	/// Shared target for the lazy-binding constructors; a null reader or opener throws immediately
	/// instead of on first use.
	/// </summary>
	private WindowsSelectedPowerSettingAcController((Guid Subgroup, Guid Setting, string Reason, string Domain) target, Func<Guid> readInitialScheme, Func<Guid, ISelectedPowerSettingAcSession> openSession)
	{
		(_subgroup, _setting, _pendingReason, _contextDomain) = target;
		_readInitialScheme = readInitialScheme ?? throw new ArgumentNullException(nameof(readInitialScheme));
		_openSession = openSession ?? throw new ArgumentNullException(nameof(openSession));
	}

	/// <summary>Creates a test controller for a selected power-index definition.</summary>
	internal static WindowsSelectedPowerSettingAcController ForTesting(SelectedPowerIndexDefinition definition, Func<Guid> readInitialScheme, Func<Guid, ISelectedPowerSettingAcSession> openSession) => new(SelectedPowerSettingAcTargets.Get(definition), readInitialScheme, openSession);

	/// <summary>Creates a test controller bound to a fixed scheme.</summary>
	internal static WindowsSelectedPowerSettingAcController ForTesting(SelectedPowerSettingAcScope scope, Guid selectedSchemeGuid, Func<Guid, ISelectedPowerSettingAcSession> openSession) => new(scope, selectedSchemeGuid, openSession);

	/// <summary>Creates a test controller that reads its initial scheme on first use.</summary>
	internal static WindowsSelectedPowerSettingAcController ForTesting(SelectedPowerSettingAcScope scope, Func<Guid> readInitialScheme, Func<Guid, ISelectedPowerSettingAcSession> openSession) => new(scope, readInitialScheme, openSession);

	/// <summary>Binds the controller to a final selected observation scheme.</summary>
	public void BindObservationScheme(Guid scheme)
	{
		// Checked before Enter, so an empty GUID throws without touching the busy flag.
		if (scheme == Guid.Empty) throw new ArgumentException("A selected original power scheme is required.", nameof(scheme));
		// Throws if another operation holds the flag, so the scheme cannot change under a running
		// session.
		Enter();
		try { _selectedScheme = scheme; }
		finally { Volatile.Write(ref _inOperation, 0); }
	}
	/// <summary>
	/// One Capture inside a fresh session; the result is the expected value for a later WriteAc or
	/// ActivateCurrentScheme.
	/// </summary>
	public PowerSettingAcObservation Observe() => InSession((session, scheme) => Capture(session, scheme));
	public void WriteAc(uint value, PowerSettingAcObservation expected)
	{
		// The bool result is discarded; InSession is reused here only for its locking and session
		// cleanup.
		_ = InSession((session, scheme) =>
		{
			// Aborts before writing if any part of the observation, not only the AC value, has
			// moved since the caller took it.
			RequireExpected(session, scheme, expected);
			List<Exception> failures = [];
			try
			{
				// A nonzero status is kept as a failure, but the readback below still runs, so
				// both problems can be reported together.
				uint status = session.WriteAc(value);
				// The unchecked cast keeps the bit pattern, so status 0xFFFFFFFF becomes Win32
				// code -1.
				if (status != 0) failures.Add(new Win32Exception(unchecked((int)status), "The selected AC index writer failed."));
			}
			catch (Exception exception) { failures.Add(exception); }
			// After the write, only AcValue may differ: DC value, active scheme, GUIDs and context
			// must equal expected exactly.
			try { if (Capture(session, scheme) != expected with { AcValue = value }) failures.Add(new InvalidDataException("The acquired selected AC output or its unowned observations differ from the requested transition.")); }
			catch (Exception exception) { failures.Add(exception); }
			ThrowFailures(failures, "Selected AC dispatch or readback failed.");
			return true;
		});
	}
 	/// <summary>
 	/// Returns the native status, but a nonzero status always ends in a throw, so any value
 	/// actually returned is zero.
 	/// </summary>
 	public uint ActivateCurrentScheme(PowerSettingAcObservation expected) => InSession((session, scheme) =>
	{
		RequireExpected(session, scheme, expected);
		// Only the scheme that is currently active can be re-applied by this refresh.
		if (expected.SchemeGuid != expected.ActiveSchemeGuid) throw new InvalidDataException("An inactive selected scheme cannot be activated by this refresh operation.");
		List<Exception> failures = [];
		uint native = 0;
		try
		{
			native = session.ActivateCurrentScheme();
			if (native != 0) failures.Add(new Win32Exception(unchecked((int)native), "The selected AC same-plan refresh failed."));
		}
		catch (Exception exception) { failures.Add(exception); }
		// A refresh must leave the whole observation unchanged, including the AC value.
		try { if (Capture(session, scheme) != expected) failures.Add(new InvalidDataException("The selected AC observations changed during same-plan refresh.")); }
		catch (Exception exception) { failures.Add(exception); }
		ThrowFailures(failures, "Selected AC same-plan refresh or readback failed.");
		return native;
	});

	private void RequireExpected(ISelectedPowerSettingAcSession session, Guid scheme, PowerSettingAcObservation expected)
	{
		// A null expectation, an observation for another scheme, subgroup or setting, or a changed
		// live reading all fail the same way.
		if (expected is null || expected.SchemeGuid != scheme || expected.SubgroupGuid != _subgroup || expected.SettingGuid != _setting || Capture(session, scheme) != expected)
			throw new InvalidDataException("The complete acquired selected AC observation changed before dispatch.");
	}

        /// <summary>
        /// Takes two complete Point readings in sequence and returns the second only if the two
        /// compare equal, so a value changing between readings is rejected.
        /// </summary>
        private PowerSettingAcObservation Capture(ISelectedPowerSettingAcSession session, Guid scheme)
        {
            PowerSettingAcObservation First() => Point(session, scheme);
            PowerSettingAcObservation second = First(), third = First();
            if (second != third) throw new InvalidDataException("The selected AC observations did not remain stable across acquisition.");
            return third;
        }

	/// <summary>
	/// Reads binding, active scheme and both indices, then reads the binding and active scheme
	/// again, so a change during the reads throws instead of giving a mixed observation.
	/// </summary>
	private PowerSettingAcObservation Point(ISelectedPowerSettingAcSession session, Guid scheme)
	{
		PowerSchemeSelectionContext context = Binding(session.ReadBinding(), scheme);
		Guid active = session.ReadActiveSchemeGuid();
		if (active == Guid.Empty) throw new InvalidDataException("The active power scheme observation is missing.");
		PowerSettingIndices raw = session.ReadSetting() ?? throw new InvalidDataException("The selected AC indices were not acquired.");
		// Each status must be zero exactly when its value is present; for example, AcStatus 0 with
		// AcValue null is rejected before any status code is reported.
		if ((raw.AcStatus == 0) != raw.AcValue.HasValue || (raw.DcStatus == 0) != raw.DcValue.HasValue) throw new InvalidDataException("The selected AC index statuses and values disagree.");
		if (raw.AcStatus != 0) throw new Win32Exception(unchecked((int)raw.AcStatus), "The selected AC index could not be acquired.");
		if (raw.DcStatus != 0) throw new Win32Exception(unchecked((int)raw.DcStatus), "The selected AC DC observation could not be acquired.");
		if (session.ReadActiveSchemeGuid() != active || Binding(session.ReadBinding(), scheme) != context)
			throw new InvalidDataException("The selected power resource, account context or active scheme changed during acquisition.");
		// The null-forgiving accesses rely on the checks above, which ensure both values are
		// present once both statuses are zero.
		return new PowerSettingAcObservation(scheme, active, _subgroup, _setting, raw.AcValue!.Value, raw.DcValue!.Value, context);
	}

	/// <summary>
	/// Validates the registry key names held by the session and reduces them, with account and
	/// environment hashes, to a PowerSchemeSelectionContext that Point compares between readings.
	/// </summary>
	private PowerSchemeSelectionContext Binding(ProcessorIdleAcResourceBinding? value, Guid scheme)
	{
		if (value is null || value.Account is null || !RegistryAccountContextObservation.Hash(value.EnvironmentContextSha256)) throw new InvalidDataException("The acquired selected AC resource context is incomplete.");
		value.Account.Validate();
		string? schemesName = value.NativePowerSchemesName;
		string root = "\\REGISTRY\\MACHINE\\SYSTEM\\", tail = "\\Control\\Power\\User\\PowerSchemes";
		// The length floor guarantees at least one character between root and tail; 2048 caps the
		// whole name.
		if (schemesName is null || schemesName.Length <= root.Length + tail.Length || schemesName.Length > 2048 || !schemesName.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !schemesName.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("The acquired power-scheme backing root is outside the selected SYSTEM scope.");
		// For "\REGISTRY\MACHINE\SYSTEM\ControlSet001\Control\Power\User\PowerSchemes" this yields
		// "ControlSet001"; slashes and backslashes are rejected next, so it must be one key
		// segment.
		string child = schemesName[root.Length..^tail.Length];
		if (child.Length is < 1 or > 255 || child is "." or ".." || child.Any(character => char.IsControl(character) || character is '/' or '\\')) throw new InvalidDataException("The acquired power-scheme SYSTEM branch is incomplete.");
		// Each held key must be the direct child of the one before it: scheme under PowerSchemes,
		// subgroup under scheme, setting under subgroup, with GUIDs in hyphenated "D" form.
		RequireName(value.NativeSchemeName, schemesName + "\\" + scheme.ToString("D"));
		RequireName(value.NativeProcessorSubgroupName, value.NativeSchemeName + "\\" + _subgroup.ToString("D"));
		RequireName(value.NativeSettingName, value.NativeProcessorSubgroupName + "\\" + _setting.ToString("D"));
		// Names are upper-cased before hashing because RequireName accepts any casing, so
		// differently cased but equal paths give the same hash.
		byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
		{
			domain = _contextDomain,
			environment_sha256 = value.EnvironmentContextSha256,
			resource_branch = schemesName.ToUpperInvariant(),
			scheme = value.NativeSchemeName.ToUpperInvariant(),
			subgroup = value.NativeProcessorSubgroupName.ToUpperInvariant(),
			setting = value.NativeSettingName.ToUpperInvariant(),
			hive = "HKLM",
			registry_view = "Registry64"
		});
		// Convert.ToHexString gives upper-case hex, so the context hash string is the same across
		// readings.
		return new PowerSchemeSelectionContext(value.Account.ExecutionSidSha256, value.Account.AccountDomainSidSha256, Convert.ToHexString(SHA256.HashData(payload)));
	}

	private static void RequireName(string? actual, string expected)
	{
		// Compares ignoring case; control characters or names longer than 2048 fail even when the
		// text would otherwise match.
		if (actual is null || actual.Length > 2048 || actual.Any(char.IsControl) || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("The held power-scheme key name differs from its acquired selected parent.");
	}

	/// <summary>
	/// Runs one operation with the busy flag held and a freshly opened session; the flag is cleared
	/// in finally even if binding, opening or cleanup throws.
	/// </summary>
	private T InSession<T>(Func<ISelectedPowerSettingAcSession, Guid, T> operation)
	{
		Enter();
		try
		{
			if (_selectedScheme == Guid.Empty)
			{
				// With no reader, null-coalescing yields Guid.Empty and the check below throws.
				Guid active = _readInitialScheme?.Invoke() ?? Guid.Empty;
				if (active == Guid.Empty) throw new InvalidDataException("The initial selected active power scheme was not acquired.");
				_selectedScheme = active;
			}
			ISelectedPowerSettingAcSession session = _openSession(_selectedScheme) ?? throw new InvalidDataException("The selected AC session was not acquired.");
			List<Exception> failures = [];
			T result = default!;
			// An operation exception is caught so the session is still disposed; both exceptions
			// then go to ThrowFailures.
			try { result = operation(session, _selectedScheme); }
			catch (Exception exception) { failures.Add(exception); }
			try { session.Dispose(); }
			catch (Exception exception) { failures.Add(exception); }
			ThrowFailures(failures, "Selected AC operation and session cleanup failed.");
			return result;
		}
		finally { Volatile.Write(ref _inOperation, 0); }
	}
	private void Enter()
	{
		// Non-blocking: a second caller, including a nested call from inside an operation, gets an
		// exception instead of waiting.
		if (Interlocked.CompareExchange(ref _inOperation, 1, 0) != 0) throw new InvalidOperationException("A selected AC observation or dispatch is already active on this controller.");
	}
	/// <summary>
	/// No failures returns normally; exactly one is rethrown with its original stack trace; two or
	/// more are wrapped in one AggregateException carrying the message.
	/// </summary>
	private static void ThrowFailures(IReadOnlyList<Exception> failures, string message)
	{
		if (failures.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
		if (failures.Count > 1) throw new AggregateException(message, failures);
	}
}
