/*
 * Takes a snapshot of network adapters by joining two bounded CIM queries: adapter rows carrying
 * an interface GUID, PnP device identifier and state, and PnP rows carrying the same identifier, a
 * presence flag and a class GUID. Observe runs the adapter query, then the PnP query, builds a
 * presence map from the PnP rows and joins each adapter to it. Each adapter's state must agree
 * with its presence. Device identifiers are reduced to SHA-256 hashes, rows are sorted by GUID,
 * and a digest that depends on the schema version is sealed over them. FreezeObservation re-checks
 * the result, and any inconsistency throws InvalidDataException.
 */
using Molds.Core.Contracts;
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Platform.Windows.Interop;
namespace Molds.Platform.Windows.Recipes;
/// <summary>
/// PnpDeviceIdSha256 is the uppercase hex SHA-256 of the uppercased device identifier, so the raw
/// identifier does not appear in the record.
/// </summary>
internal sealed record NetBtPresentAdapterBinding(Guid InterfaceGuid, string PnpDeviceIdSha256, uint State, bool Present);
/// <summary>
/// SelectionSha256 is recomputed from Adapters and SchemaVersion by FreezeObservation, so the two
/// must always be built together.
/// </summary>
internal sealed record NetBtPresentAdapterObservation(int SchemaVersion, DateTimeOffset StartedUtc, DateTimeOffset EndedUtc, IReadOnlyList<NetBtPresentAdapterBinding> Adapters, string SelectionSha256);
internal sealed partial class NetBtPresentAdapterProducer {
	/// <summary>
	/// Each PnP row's ClassGuid must equal this value, and the same GUID is written literally into
	/// the WQL filters below, so the two must change together.
	/// </summary>
	internal static readonly Guid NetworkClassGuid = new("4d36e972-e325-11ce-bfc1-08002be10318");
	/// <summary>
	/// Each bound is checked twice: ExecuteBounded receives it, and Rows rejects any result longer
	/// than it.
	/// </summary>
	internal const int MaximumAdapters = 256, MaximumPnpRows = 256;
	private const int MaximumIdentifierCharacters = 4096;
	/// <summary>
	/// The version 1 name is only returned by DescribeSelectionSemantics, while the version 2 and 3
	/// names are hashed into the digest, so renaming them changes every digest of those versions.
	/// </summary>
	internal const string UniquePnpSelectionSemantics = "InterfaceGuidToUniquePnpPresence";
	internal const string ReadOnlyV2SelectionSemantics = "ReadOnly.InterfaceGuidToSharedPnpPresence.NoMutationAuthority";
	internal const string SharedPnpSelectionSemantics = "InterfaceGuidToSharedPnpPresence";
	/// <summary>
	/// Each delegate is invoked once per Observe call, adapters first and PnP second.
	/// </summary>
	private readonly Func<CancellationToken,NetBtPresentAdapterQuery> _adapters, _pnp;
	private readonly IClock _clock;
	/// <summary>
	/// True only for version 3, and it lets Observe report version 1 when no PnP identifier was
	/// shared.
	/// </summary>
	private readonly bool _adaptive;
	/// <summary>
	/// Only the private constructor overrides this value, so the public constructor yields strict
	/// version 1 behaviour.
	/// </summary>
	private readonly int _observationSchemaVersion = 1;
	internal NetBtPresentAdapterProducer(Func<CancellationToken,NetBtPresentAdapterQuery> adapters, Func<CancellationToken,NetBtPresentAdapterQuery> pnp, IClock clock) {
		_adapters = adapters ?? throw new ArgumentNullException(nameof(adapters));
		_pnp = pnp ?? throw new ArgumentNullException(nameof(pnp));
		_clock = clock ?? throw new ArgumentNullException(nameof(clock));
	}
	private NetBtPresentAdapterProducer(Func<CancellationToken,NetBtPresentAdapterQuery> adapters, Func<CancellationToken,NetBtPresentAdapterQuery> pnp, IClock clock, int observationSchemaVersion) : this(adapters, pnp, clock) {
		// Only versions 2 and 3 pass here; version 1 comes from the public constructor instead.
		if (observationSchemaVersion is not 2 && observationSchemaVersion is not 3) throw new ArgumentOutOfRangeException(nameof(observationSchemaVersion));
		_observationSchemaVersion = observationSchemaVersion;
		_adaptive = observationSchemaVersion == 3;
	}
	internal int ObservationSchemaVersion => _observationSchemaVersion;
	internal bool IsAdaptiveSharedPnp => _adaptive;
	internal static NetBtPresentAdapterProducer CreateReadOnlyV2(Func<CancellationToken,NetBtPresentAdapterQuery> adapters, Func<CancellationToken,NetBtPresentAdapterQuery> pnp, IClock clock) =>
		new(adapters, pnp, clock, 2);
	internal static NetBtPresentAdapterProducer CreateAdaptiveSharedPnp(Func<CancellationToken,NetBtPresentAdapterQuery> adapters, Func<CancellationToken,NetBtPresentAdapterQuery> pnp, IClock clock) =>
		new(adapters, pnp, clock, 3);
	internal static NetBtPresentAdapterProducer NativeAdaptiveSharedPnp() => CreateAdaptiveSharedPnp(
		token => Query("root\\StandardCimv2", "SELECT InterfaceGuid, PnPDeviceID, State FROM MSFT_NetAdapter", ["InterfaceGuid", "PnPDeviceID", "State"], MaximumAdapters, token),
		token => Query("root\\CIMV2", "SELECT PNPDeviceID, Present, ClassGuid FROM Win32_PnPEntity WHERE ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}'", ["PNPDeviceID", "Present", "ClassGuid"], MaximumPnpRows, token), SystemClock.Instance);
	/// <summary>
	/// Uses the same two queries as the other native factories but keeps version 1, so a shared PnP
	/// identifier throws.
	/// </summary>
	internal static NetBtPresentAdapterProducer Native() => new(
		token => Query("root\\StandardCimv2", "SELECT InterfaceGuid, PnPDeviceID, State FROM MSFT_NetAdapter", ["InterfaceGuid", "PnPDeviceID", "State"], MaximumAdapters, token),
		token => Query("root\\CIMV2", "SELECT PNPDeviceID, Present, ClassGuid FROM Win32_PnPEntity WHERE ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}'", ["PNPDeviceID", "Present", "ClassGuid"], MaximumPnpRows, token), SystemClock.Instance);
	internal static NetBtPresentAdapterProducer NativeReadOnlyV2() => CreateReadOnlyV2(
		token => Query("root\\StandardCimv2", "SELECT InterfaceGuid, PnPDeviceID, State FROM MSFT_NetAdapter",
			["InterfaceGuid", "PnPDeviceID", "State"], MaximumAdapters, token),
		token => Query("root\\CIMV2", "SELECT PNPDeviceID, Present, ClassGuid FROM Win32_PnPEntity WHERE ClassGuid = '{4d36e972-e325-11ce-bfc1-08002be10318}'", ["PNPDeviceID", "Present", "ClassGuid"], MaximumPnpRows, token), SystemClock.Instance);
	/// <summary>
	/// The failure reason is carried alongside the rows, and Rows rejects any non-empty reason even
	/// when rows are present.
	/// </summary>
	private static NetBtPresentAdapterQuery Query(string scope, string query, IReadOnlyCollection<string> properties, int maximum, CancellationToken token) =>
		new(WindowsCimDcomQuery.ExecuteBounded(scope, query, properties, maximum, token, out string reason), reason);
	internal NetBtPresentAdapterObservation Observe(CancellationToken token) {
		token.ThrowIfCancellationRequested();
		var started = _clock.UtcNow.ToUniversalTime();
		// A default timestamp is treated as a missing clock and rejected before any query runs.
		if (started == default) throw new InvalidDataException("The adapter acquisition clock is absent.");
		var adapterRows = AcquireRows(_adapters, MaximumAdapters, token);
		token.ThrowIfCancellationRequested();
		var pnpRows = AcquireRows(_pnp, MaximumPnpRows, token);
		token.ThrowIfCancellationRequested();
		// Identifiers are matched case-insensitively, so TryAdd rejects a second PnP row whose
		// identifier differs from an earlier one only in case.
		var presence = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		foreach (var row in pnpRows) {
			token.ThrowIfCancellationRequested();
			var id = Identifier(Property(row, "PNPDeviceID"));
			// A row fails if Present is not a bool, if ClassGuid does not parse or is not the
			// network class, or if its identifier already appeared.
			if (Property(row, "Present") is not bool present || Property(row, "ClassGuid") is not string classGuidText || !Guid.TryParse(classGuidText, out var classGuid) || classGuid != NetworkClassGuid || !presence.TryAdd(id, present))
				throw new InvalidDataException("The current NET PnP presence material is unknown or ambiguous.");
		}
		var rows = new List<NetBtPresentAdapterBinding>();
		var guids = new HashSet<Guid>();
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Set when two adapters report the same PnP identifier; only versions 2 and 3 tolerate
		// this.
		var sharedPnp = false;
		foreach (var row in adapterRows) {
			token.ThrowIfCancellationRequested();
			var deviceId = Identifier(Property(row, "PnPDeviceID"));
			if (Property(row, "InterfaceGuid") is not string guidText || !Guid.TryParse(guidText, out var guid) || guid == Guid.Empty) throw new InvalidDataException("The acquired adapter interface GUID is invalid.");
			if (Property(row, "State") is not uint state || state > 3) throw new InvalidDataException("The acquired adapter PnP state type or range is unsupported.");
			// Interface GUIDs stay unique in every version, and FreezeObservation relies on this
			// for its strict ordering check.
			if (!guids.Add(guid)) throw new InvalidDataException("The acquired adapter interface GUID is duplicated.");
			// For example, two adapters with distinct GUIDs that both name the same device
			// identifier throw under version 1 but set sharedPnp under versions 2 and 3.
			if (!ids.Add(deviceId)) {
				if (_observationSchemaVersion == 1) throw new InvalidDataException("The acquired adapter PnP identifier is duplicated.");
				sharedPnp = true;
			}
			if (!presence.TryGetValue(deviceId, out var isPresent)) throw new InvalidDataException("The acquired adapter PnP presence join is missing.");
			// State 0 must pair with a device that is not present, and states 1 to 3 must pair
			// with one that is present; any other combination throws.
			if ((state == 0 && isPresent) || (state != 0 && !isPresent)) throw new InvalidDataException("The acquired adapter PnP state and presence are incompatible or inconclusive.");
			// Uppercasing before hashing makes identifiers that differ only in case hash equally,
			// which matches the case-insensitive sets used above.
			rows.Add(new(guid, Hash(deviceId.ToUpperInvariant()), state, isPresent));
		}
		token.ThrowIfCancellationRequested();
		var ended = _clock.UtcNow.ToUniversalTime();
		if (ended == default || ended < started) throw new InvalidDataException("The adapter acquisition interval is invalid.");
		// Sorting by GUID gives the canonical order that both the digest and FreezeObservation
		// depend on.
		var frozen = rows.OrderBy(row => row.InterfaceGuid).ToArray();
		// A version 3 producer whose identifiers are all distinct reports version 1 with a version
		// 1 digest, and reports version 3 only if sharing occurred. A version 2 producer always
		// reports 2.
		var schemaVersion = _adaptive && !sharedPnp ? 1 : _observationSchemaVersion;
		return FreezeObservation(new NetBtPresentAdapterObservation(schemaVersion, started, ended,
			Array.AsReadOnly(frozen), Selection(schemaVersion, frozen)));
	}
	/// <summary>
	/// Only the listed exception types are wrapped. Cancellation and the InvalidDataException
	/// raised by Rows propagate unchanged.
	/// </summary>
	private static IReadOnlyDictionary<string,object?>[] AcquireRows(
		Func<CancellationToken,NetBtPresentAdapterQuery> acquire, int maximum, CancellationToken token) {
		try { return Rows(acquire(token), maximum); }
		catch (Exception e) when (e is System.Runtime.InteropServices.COMException or
			System.Management.ManagementException or UnauthorizedAccessException or IOException or TimeoutException or
			System.ComponentModel.Win32Exception or InvalidOperationException) {
			throw new InvalidDataException("The bounded adapter acquisition did not complete.", e);
		}
	}
	/// <summary>
	/// Copies each provider row into a new case-insensitive dictionary of exactly three entries, so
	/// later reads do not touch provider objects.
	/// </summary>
	private static IReadOnlyDictionary<string,object?>[] Rows(NetBtPresentAdapterQuery query, int maximum) {
		if (query is null || query.Rows is null || !string.IsNullOrEmpty(query.FailureReason))
			throw new InvalidDataException("The bounded adapter provider did not complete its acquisition.");
		var count = query.Rows.Count;
		// Guards against a provider collection that reports a negative count.
		if (count < 0 || count > maximum) throw new InvalidDataException("The adapter provider selection exceeds its declared row bound.");
		var rows = new IReadOnlyDictionary<string,object?>[count];
		for (var index = 0; index < count; index++) {
			IReadOnlyDictionary<string,object?> source;
			try { source = query.Rows[index]; }
			catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException) {
				throw new InvalidDataException("The adapter provider row selection changed during copying.", e);
			}
			// Three entries match the three properties named in every query.
			if (source is null || source.Count != 3) throw new InvalidDataException("The adapter provider row is incomplete or outside its selected fields.");
			var copied = new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);
			// The Count check stops a source that enumerates more entries than it reported. TryAdd
			// also fails on keys that differ only in case, such as State and STATE.
			foreach (var pair in source) if (copied.Count == 3 || string.IsNullOrEmpty(pair.Key) || pair.Key.Length > 64 || !copied.TryAdd(pair.Key, pair.Value)) throw new InvalidDataException("The selected adapter properties are oversized or ambiguous.");
			if (copied.Count != 3 || source.Count != 3) throw new InvalidDataException("The selected adapter properties changed during copying.");
			rows[index] = copied;
		}
		// A count that differs after copying means the source changed underneath the loop, so the
		// copy is discarded.
		if (query.Rows.Count != count) throw new InvalidDataException("The adapter row selection changed during copying.");
		return rows;
	}
	/// <summary>
	/// A missing key throws, so the null a provider returns for a present-but-null value reaches
	/// the type checks that callers perform.
	/// </summary>
	private static object? Property(IReadOnlyDictionary<string,object?> row, string name) => row.TryGetValue(name, out var value) ? value : throw new InvalidDataException("A selected adapter property was not acquired.");
	/// <summary>
	/// Rejects non-strings, empty text, text over 4096 characters, text with leading or trailing
	/// whitespace, and text containing any control character.
	/// </summary>
	private static string Identifier(object? value) { if (value is not string text || text.Length is < 1 or > MaximumIdentifierCharacters || text != text.Trim() || text.Any(char.IsControl)) throw new InvalidDataException("The acquired PnP identifier is missing or outside its bound."); return text; }
	/// <summary>
	/// The version 1 digest hashes the bare JSON array of rows, with no version or semantics
	/// wrapper.
	/// </summary>
	private static string Selection(IEnumerable<NetBtPresentAdapterBinding> rows) =>
		Hash(JsonSerializer.Serialize(rows));
	/// <summary>
	/// Versions 2 and 3 wrap the rows with their version number and semantics name, so the same
	/// rows give a different digest under each version.
	/// </summary>
	private static string Selection(int schemaVersion, IEnumerable<NetBtPresentAdapterBinding> rows) => schemaVersion switch {
		1 => Selection(rows),
		2 => Hash(JsonSerializer.Serialize(new { SchemaVersion = 2,
			Semantics = ReadOnlyV2SelectionSemantics,
			Adapters = rows })),
		3 => Hash(JsonSerializer.Serialize(new { SchemaVersion = 3,
			Semantics = SharedPnpSelectionSemantics,
			Adapters = rows })),
		_ => throw new InvalidDataException("The adapter observation version is unsupported.")
	};
	internal static string DescribeSelectionSemantics(int schemaVersion) => schemaVersion switch {
		1 => UniquePnpSelectionSemantics, 2 => ReadOnlyV2SelectionSemantics, 3 => SharedPnpSelectionSemantics,
		_ => throw new InvalidDataException("The adapter observation version is unsupported.")
	};
	/// <summary>
	/// Returns a detached copy of an observation after checking it is internally consistent: a known
	/// version, an ordered interval, at most MaximumAdapters rows with distinct interface GUIDs in
	/// GUID order, uppercase SHA-256 device hashes, and a selection digest that matches its rows.
	/// </summary>
	internal static NetBtPresentAdapterObservation FreezeObservation(NetBtPresentAdapterObservation observation) {
		if (observation is null || observation.Adapters is null) throw new InvalidDataException("The adapter observation was not acquired.");
		if (observation.SchemaVersion is not (1 or 2 or 3)) throw new InvalidDataException("The adapter observation version is unsupported.");
		// EndedUtc is not checked against default directly; it only has to be no earlier than
		// StartedUtc.
		if (observation.StartedUtc == default || observation.EndedUtc < observation.StartedUtc) throw new InvalidDataException("The adapter acquisition interval is invalid.");
		var rows = observation.Adapters.ToArray();
		// Sixty-four uppercase hex characters is exactly what Hash produces, so lowercase or
		// truncated hashes are rejected.
		if (rows.Length > MaximumAdapters || rows.Any(row => row is null || row.InterfaceGuid == Guid.Empty || row.PnpDeviceIdSha256 is not { Length: 64 } hash || hash.Any(c => c is not (>= '0' and <= '9' or >= 'A' and <= 'F'))))
			throw new InvalidDataException("The adapter observation rows are incomplete or outside their bound.");
		// Comparing with the distinct, sorted GUID sequence demands strictly ascending order; for
		// example, GUIDs A, A fail because the distinct sequence has only one element.
		if (!rows.Select(row => row.InterfaceGuid).SequenceEqual(rows.Select(row => row.InterfaceGuid).Distinct().Order()))
			throw new InvalidDataException("The adapter observation rows are duplicated or out of canonical order.");
		if (observation.SelectionSha256 != Selection(observation.SchemaVersion, rows))
			throw new InvalidDataException("The adapter observation digest does not match its rows.");
		// The array made by ToArray detaches the returned record from the caller's Adapters
		// collection.
		return observation with { Adapters = Array.AsReadOnly(rows) };
	}
	/// <summary>
	/// Hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex characters.
	/// </summary>
	private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
}
