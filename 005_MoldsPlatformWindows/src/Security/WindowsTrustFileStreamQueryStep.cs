/*
 * Pairs a stream query's requested byte count with its native step.
 */
namespace Molds.Platform.Windows.Security;
using System.Runtime.CompilerServices;

internal sealed record WindowsTrustFileStreamQueryStep(int RequestedBytes, WindowsTrustInformationStep Native);
