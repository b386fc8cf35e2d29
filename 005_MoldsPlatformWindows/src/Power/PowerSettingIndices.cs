/*
 * Pairs optional AC and DC index values with one status number each.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using Molds.Core.Power;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Power;

internal sealed record PowerSettingIndices(uint? AcValue, uint AcStatus, uint? DcValue, uint DcStatus);
