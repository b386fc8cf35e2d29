/*
 * Immutable record bundling a flag and two optional GUIDs, compared by value.
 */
using System;

namespace Molds.Platform.Windows.Gaming;

internal sealed record GamePowerEditField(
    bool FriendlyName
,   Guid? Subgroup
,   Guid? Setting
);
