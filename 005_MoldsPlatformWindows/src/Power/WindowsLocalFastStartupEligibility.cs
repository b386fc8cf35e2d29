/*
 * Takes a one-shot snapshot of whether the local Fast Startup preference may be offered. It calls
 * injected readers for machine context, the HiberbootEnabled policy value, power capabilities and
 * product-role authority, and it records each read failure or inconsistency as a named issue
 * instead of throwing. Context and policy are read both before and after the capability and
 * authority reads, all between two clock readings, so a change during acquisition, or a reading
 * stamped outside that window, is flagged. The facts it collects feed the candidate-scope rule,
 * and the status follows from that scope and from how complete the facts are.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Power;

internal static partial class WindowsLocalFastStartupEligibility
{
    /// <summary>
    /// Policy key path, read under the 64-bit local machine view, that holds the HiberbootEnabled
    /// policy value read by ReadNativePolicy.
    /// </summary>
    internal const string PolicyKeyPath =
        @"SOFTWARE\Policies\Microsoft\Windows\System";
    /// <summary>
    /// Exact byte length a capability read must report: CopyCapabilities refuses longer buffers,
    /// and Observe flags any other length as inconsistent.
    /// </summary>
    private const int CapabilityBytes = 76;

    /// <summary>
    /// The readers run in a fixed order between two clock readings; only the exception types listed
    /// in Acquire become issues, and any other exception reaches the caller.
    /// </summary>
    internal static LocalFastStartupEligibilityObservation Observe(
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<PowerSystemCapabilityObservation> readCapabilities,
        Func<RegistryValueSnapshot> readPolicy,
        Func<LocalFastStartupAuthorityFacts> readAuthority,
        Func<DateTimeOffset> clock)
    {
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(readCapabilities);
        ArgumentNullException.ThrowIfNull(readPolicy);
        ArgumentNullException.ThrowIfNull(readAuthority);
        ArgumentNullException.ThrowIfNull(clock);

        var startedAtUtc = clock().ToUniversalTime();
        var issues = new List<LocalFastStartupEligibilityIssue>();
        var contextBefore = Acquire(
            "ContextBefore",
            () => ValidateContext(readContext()),
            issues);
        var policyBefore = Acquire(
            "PolicyBefore",
            () => CopyPolicy(readPolicy()),
            issues);
        var capabilities = Acquire(
            "Capabilities",
            () => CopyCapabilities(readCapabilities()),
            issues);
        // Authority facts are used as returned, with no defensive copy and no validation beyond
        // the null check in Acquire.
        var authority = Acquire("Authority", readAuthority, issues);
        // Reading policy and context again after the other reads lets the checks below detect a
        // change made during acquisition.
        var policyAfter = Acquire(
            "PolicyAfter",
            () => CopyPolicy(readPolicy()),
            issues);
        var contextAfter = Acquire(
            "ContextAfter",
            () => ValidateContext(readContext()),
            issues);

        var endedAtUtc = clock().ToUniversalTime();
        // A default timestamp from the clock is treated as no reading at all.
        if (startedAtUtc == default || endedAtUtc == default)
        {
            issues.Add(new LocalFastStartupEligibilityIssue(
                "Interval",
                "MissingObservationInterval"));
        }

        if (endedAtUtc < startedAtUtc)
        {
            issues.Add(new LocalFastStartupEligibilityIssue(
                "Interval",
                "ReversedObservationInterval"));
        }

        // Uses the context type's own equality; the check is skipped when either read failed,
        // because that failure is already an issue.
        if (contextBefore != null
            && contextAfter != null
            && contextBefore != contextAfter)
        {
            issues.Add(new LocalFastStartupEligibilityIssue(
                "Context",
                "ContextChanged"));
        }

        // JSON text is compared rather than the records, since each copy holds its own
        // multi-string array and record equality would compare those arrays by reference.
        var policyStable = policyBefore != null && policyAfter != null
            && string.Equals(
                System.Text.Json.JsonSerializer.Serialize(
                    policyBefore),
                System.Text.Json.JsonSerializer.Serialize(
                    policyAfter),
                StringComparison.Ordinal);
        if (policyBefore != null && policyAfter != null && !policyStable)
        {
            issues.Add(new LocalFastStartupEligibilityIssue(
                "Policy",
                "PolicyChanged"));
        }

        if (capabilities != null)
        {
            // A read counts as successful only with status Succeeded, no error kind and a native
            // code that is absent or 0; only then must the raw bytes number exactly 76, with a
            // Hiberboot field equal to byte 18.
            if (capabilities.Status != "Succeeded"
                || capabilities.ErrorKind != null
                || capabilities.NativeErrorCode is not null and not 0)
            {
                issues.Add(new LocalFastStartupEligibilityIssue(
                    "Capabilities",
                    capabilities.ErrorKind ?? "CapabilityReadNotSuccessful",
                    capabilities.NativeErrorCode));
            }
            else if (capabilities.RawNativeBytes.Count != CapabilityBytes
                || !capabilities.RawFields.TryGetValue(
                    "Hiberboot",
                    out var hiberboot)
                || hiberboot != capabilities.RawNativeBytes[18])
            {
                issues.Add(new LocalFastStartupEligibilityIssue(
                    "Capabilities",
                    "IncompleteOrInconsistentCapabilityFields"));
            }

            // The capability read must lie inside the observation window: for 10:00:00 to
            // 10:00:02, a read from 10:00:01 to 10:00:01.5 passes, and one starting at 09:59:59 is
            // flagged.
            if (capabilities.StartedAtUtc == default
                || capabilities.EndedAtUtc == default
                || capabilities.StartedAtUtc < startedAtUtc
                || capabilities.EndedAtUtc > endedAtUtc
                || capabilities.EndedAtUtc < capabilities.StartedAtUtc)
            {
                issues.Add(new LocalFastStartupEligibilityIssue(
                    "Capabilities",
                    "CapabilityIntervalOutsideObservation"));
            }
        }

        // The role is the product-role observation carried in the authority facts; if the
        // authority or the role is absent, these checks are skipped.
        var role = authority?.ClientProductRole;
        if (role != null)
        {
            // The role is accepted only if the query ran and returned a nonzero native result, its
            // product type classifies to its own client flag, and that flag equals the authority's
            // client flag.
            if (role.Status != "Observed"
                || role.ErrorKind != null
                || !role.QueryAttempted
                || role.NativeResult is null or 0
                || role.ProductType is null
                || role.IsWindowsClient is null
                || WindowsProductRoleReader.ClassifyProduct(role.ProductType.Value)
                    != role.IsWindowsClient
                || role.IsWindowsClient != authority!.IsWindowsClient)
            {
                issues.Add(new LocalFastStartupEligibilityIssue(
                    "ClientProductRole",
                    "RoleNotEstablishedOrInconsistent"));
            }

            if (role.StartedAtUtc == null
                || role.EndedAtUtc == null
                || role.StartedAtUtc == default
                || role.EndedAtUtc == default
                || role.StartedAtUtc < startedAtUtc
                || role.EndedAtUtc > endedAtUtc
                || role.EndedAtUtc < role.StartedAtUtc)
            {
                issues.Add(new LocalFastStartupEligibilityIssue(
                    "ClientProductRole",
                    "RoleIntervalOutsideObservation"));
            }
        }

        // Raw authority facts are used only when nothing was flagged and all six observations are
        // present; otherwise they reach EvaluateCandidateScope as null.
        var raw = issues.Count == 0
            && contextBefore != null
            && contextAfter != null
            && capabilities != null
            && policyBefore != null
            && policyAfter != null
            && authority != null;
        // Configured delegation needs only an unchanged policy and context over a valid interval,
        // so it can be reported even when other stages raised issues.
        var unchangedProtected = policyStable
            && contextBefore != null
            && contextBefore == contextAfter
            && startedAtUtc != default
            && endedAtUtc != default
            && endedAtUtc >= startedAtUtc;
        var configured = unchangedProtected
            ? ConfiguredDelegation(policyBefore!)
            : null;
        var available = raw ? authority!.FastStartupAvailable : null;
        var localSetting = raw ? authority!.PolicyUsesLocalSetting : null;
        var client = raw ? authority!.IsWindowsClient : null;
        var management = raw ? authority!.ManagementConflict : null;
        // The build number comes from the before-context version string: 10.0.19045 gives 19045, a
        // missing context or an unparsable string gives 0, and a two-part string such as 10.0
        // gives -1.
        var scope = LocalFastStartupPreferenceDefinition.EvaluateCandidateScope(
            contextBefore != null
                && System.Version.TryParse(
                    contextBefore.WindowsVersion,
                    out var version)
                    ? version.Build
                    : 0,
            client,
            available,
            localSetting,
            management);
        // Complete means every fact the scope rule takes was known, and it decides between
        // Unsupported and Unavailable below.
        var complete = raw
            && client != null
            && available != null
            && localSetting != null
            && management != null;

        return new LocalFastStartupEligibilityObservation
        {
            CandidateScope = scope,
            FastStartupAvailable = available,
            PolicyUsesLocalSetting = localSetting,
            ConfiguredPolicyUsesLocalSetting = configured,
            StartedAtUtc = startedAtUtc,
            EndedAtUtc = endedAtUtc,
            Status = scope.IsSupported ? "Candidate" : complete ? "Unsupported" : "Unavailable",
            ContextBefore = contextBefore,
            ContextAfter = contextAfter,
            Capabilities = capabilities,
            PolicyBefore = policyBefore,
            PolicyAfter = policyAfter,
            Authority = authority,
            Issues = Array.AsReadOnly(issues.ToArray()),
        };
    }

    /// <summary>
    /// Runs the full observation against the live registry, the power capability reader and the
    /// product-role reader, using the system UTC clock.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    internal static LocalFastStartupEligibilityObservation ObserveNative() =>
        Observe(
            NativeLocalMachineRegistryPreferenceContext.AcquireSessionManagerPower,
            () => new WindowsPowerPlanReader().ReadSystemCapabilities(),
            ReadNativePolicy,
            ReadNativeAuthority,
            () => DateTimeOffset.UtcNow);

    [SupportedOSPlatform("windows10.0.19041")]
    private static LocalFastStartupAuthorityFacts ReadNativeAuthority()
    {
        // Only the client flag and the role observation come from the native role reader;
        // availability, local-setting use and management conflict are passed as null.
        var observation = WindowsProductRoleReader.ObserveNative();
        var client = observation.IsWindowsClient;
        return new LocalFastStartupAuthorityFacts(
            client,
            null,
            null,
            null,
            observation);
    }

    /// <summary>
    /// Returns null when the live observation places the preference in a supported scope, and that
    /// scope's message otherwise; each call performs a fresh observation.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    internal static string? ReadNativeUnavailableReason()
    {
        var observation = ObserveNative();
        return observation.CandidateScope.IsSupported
            ? null
            : observation.CandidateScope.Message;
    }

    [SupportedOSPlatform("windows10.0.19041")]
    private static RegistryValueSnapshot ReadNativePolicy()
    {
        // The 64-bit view is opened explicitly, matching the Registry64 view that ValidateContext
        // requires.
        using var local = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using var key = local.OpenSubKey(PolicyKeyPath, writable: false);
        // A missing policy key becomes a value that did not exist, with no kind or value, which
        // ConfiguredDelegation reads as delegation to the local setting.
        if (key == null)
        {
            return new RegistryValueSnapshot(false, null, null);
        }

        return ExactRegistryValueStore.CaptureRoundTripChecked(
            key,
            "HiberbootEnabled");
    }

    /// <summary>
    /// Throws InvalidDataException for a null context or for any view other than Registry64, and
    /// Acquire records it as an issue; the context's own Validate runs between these checks.
    /// </summary>
    private static LocalMachineRegistryPreferenceContext
        ValidateContext(LocalMachineRegistryPreferenceContext? context)
    {
        if (context == null)
        {
            throw new InvalidDataException("Missing context observation.");
        }

        context.Validate();
        if (context.View != LocalMachineRegistryView.Registry64)
        {
            throw new InvalidDataException(
                "The selected preference context is not Registry64.");
        }

        return context;
    }

    /// <summary>
    /// Absent gives true, DWORD 0 gives true, DWORD 1 gives false; DWORD 2, any other kind, or a
    /// DWORD carrying another typed payload gives null.
    /// </summary>
    private static bool? ConfiguredDelegation(RegistryValueSnapshot policy)
    {
        if (!policy.Existed)
        {
            return true;
        }

        var value = policy.Value;
        if (policy.Kind != RegistryValueKind.DWord
            || value == null
            || value.StringValue != null
            || value.QWordValue != null
            || value.MultiStringValue != null
            || value.BinaryBase64 != null)
        {
            return null;
        }

        return value.DWordValue switch
        {
            0 => true,
            1 => false,
            _ => null,
        };
    }

    /// <summary>
    /// Copies the policy snapshot with its own multi-string array, so it cannot change after the
    /// read; a missing snapshot, or one whose existence disagrees with its kind and value, is refused.
    /// </summary>
    private static RegistryValueSnapshot CopyPolicy(RegistryValueSnapshot? value)
    {
        if (value == null
            || value.Existed != (value.Kind != null)
            || value.Existed != (value.Value != null))
        {
            throw new InvalidDataException(
                "A complete policy observation is required.");
        }

        // A record with-expression makes a shallow copy, so only the multi-string array needs an
        // explicit copy to stop sharing with the caller's snapshot.
        return value.Value == null
            ? value with { }
            : value with { Value = value.Value with { MultiStringValue = value.Value.MultiStringValue?.ToArray() } };
    }

    /// <summary>
    /// Copies the bytes and fields into new read-only collections, refusing null parts, more than
    /// 76 bytes or more than 32 fields.
    /// </summary>
    private static PowerSystemCapabilityObservation CopyCapabilities(
        PowerSystemCapabilityObservation? value)
    {
        if (value?.RawNativeBytes == null || value.RawFields == null)
        {
            throw new InvalidDataException(
                "A bounded capability observation is required.");
        }

        var count = value.RawNativeBytes.Count;
        if (count is < 0 or > CapabilityBytes
            || value.RawFields.Count > 32)
        {
            throw new InvalidDataException(
                "A bounded capability observation is required.");
        }

        // If the source shrinks during the byte-by-byte copy, the index exception becomes
        // InvalidDataException; the count is checked again afterwards to catch growth.
        var bytes = new byte[count];
        try
        {
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = value.RawNativeBytes[i];
            }
        }
        catch (Exception exception)
            when (exception is ArgumentOutOfRangeException
                or IndexOutOfRangeException)
        {
            throw new InvalidDataException(
                "Capability coverage changed during acquisition.",
                exception);
        }

        if (value.RawNativeBytes.Count != bytes.Length)
        {
            throw new InvalidDataException(
                "Capability coverage changed during acquisition.");
        }

        // Fields go into a new dictionary with ordinal keys; a duplicate key or a thirty-third
        // field is refused, and the final count must match the source.
        var fields = new Dictionary<string, byte>(StringComparer.Ordinal);
        foreach (var pair in value.RawFields)
        {
            if (fields.Count == 32 || !fields.TryAdd(pair.Key, pair.Value))
            {
                throw new InvalidDataException(
                    "Capability fields are ambiguous or exceed their bound.");
            }
        }

        if (fields.Count != value.RawFields.Count)
        {
            throw new InvalidDataException(
                "Capability field coverage changed during acquisition.");
        }

        var copy = value with
        {
            RawNativeBytes = Array.AsReadOnly(bytes),
            RawFields = new ReadOnlyDictionary<string, byte>(fields),
        };
        return copy;
    }

    /// <summary>
    /// A null result is recorded as MissingObservation but still returned; a listed exception is
    /// recorded under its type name, with the native code for Win32 errors, and then null is
    /// returned.
    /// </summary>
    private static T? Acquire<T>(
        string stage,
        Func<T?> read,
        List<LocalFastStartupEligibilityIssue> issues)
        where T : class
    {
        try
        {
            var value = read();
            if (value == null)
            {
                issues.Add(new LocalFastStartupEligibilityIssue(
                    stage,
                    "MissingObservation"));
            }

            return value;
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException
                or UnauthorizedAccessException or InvalidOperationException
                or NotSupportedException
                 or DllNotFoundException
                 or EntryPointNotFoundException
                 or BadImageFormatException
                 or System.ComponentModel.Win32Exception
                 or System.Security.SecurityException)
        {
            issues.Add(new LocalFastStartupEligibilityIssue(
                stage,
                exception.GetType().Name,
                exception is System.ComponentModel.Win32Exception win32
                    ? win32.NativeErrorCode
                    : null));
            return null;
        }
    }
}
