using System;
using System.Collections.Generic;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Report together with the expanded directives read from the section
/// and the failure, if any, that ended the query.
/// </summary>
internal sealed record StoragePortInfSectionQueryRead(
    StoragePortInfSectionQueryReport Report,
    IReadOnlyList<StoragePortInfExpandedDirective> ExpandedDirectives,
    System.Exception? Failure);

/// <summary>
/// One expanded section line: its index, directive, fields and
/// AddService flags.
/// </summary>
internal sealed record StoragePortInfExpandedDirective(
    uint LineIndex,
    string Directive,
    IReadOnlyList<string> Fields,
    int? AddServiceFlags);
