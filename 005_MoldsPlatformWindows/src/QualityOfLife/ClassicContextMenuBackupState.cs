/*
 * Records whether a CLSID key and its InprocServer32 subkey existed, plus a snapshot of the
 * default value.
 */
using System.Security;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal sealed record ClassicContextMenuBackupState(
    bool ClsidKeyExisted,
    bool InprocServer32KeyExisted,
    RegistryValueSnapshot DefaultValue);
