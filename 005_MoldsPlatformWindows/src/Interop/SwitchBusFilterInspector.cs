using System;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Describes the caller-selected bounded-query budgets used while walking one
/// storage port INF section.
/// </summary>
/// <remarks>
/// The defaults bound the number of lines, fields per line, characters per
/// string field, total query calls, and string-data attempts so that section
/// enumeration stays finite.
/// </remarks>
internal sealed record StoragePortInfSectionQueryOptions(
    int MaximumLines = 64,
    uint MaximumFields = 16,
    uint MaximumCharacters = 4096,
    int MaximumCalls = 8192,
    int MaximumStringDataAttempts = 3);

/// <summary>
/// Delegate set used to drive bounded INF section enumeration, allowing the
/// SetupAPI calls to be replaced.
/// </summary>
internal sealed record StoragePortInfSectionQueryDelegates(
    StoragePortInfOpen Open,
    StoragePortInfLineCount GetLineCount,
    StoragePortInfLineByIndex GetLineByIndex,
    StoragePortInfFieldCount GetFieldCount,
    StoragePortInfStringField GetStringField,
    StoragePortInfIntegerField GetIntField,
    Action<nint> Close);
