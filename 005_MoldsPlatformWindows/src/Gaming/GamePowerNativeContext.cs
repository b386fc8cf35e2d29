/*
 * Groups four hash strings (machine, execution SID, account-domain SID, boot) with a namespace
 * name in one immutable record.
 */
using System.Security.Principal;
using System.Runtime.Versioning;
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Gaming;

internal sealed record GamePowerNativeContext(
    string MachineSha256,
    string ExecutionSidSha256,
    string AccountDomainSidSha256,
    string BootSha256,
    string NamespaceName);
