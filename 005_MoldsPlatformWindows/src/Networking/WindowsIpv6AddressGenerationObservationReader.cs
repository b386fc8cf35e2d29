/*
 * Declares the data shapes for IPv6 address generation: an acquisition holding named raw rows plus
 * an optional reason they are incomplete, and a state pairing identifier randomization with
 * temporary-address generation, each defaulting to the protocol default.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Devices;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Networking;

internal readonly record struct Ipv6AddressGenerationAcquisition(
    IReadOnlyList<IReadOnlyDictionary<string, object>> Rows,
    string? IncompleteReason);

internal sealed record Ipv6AddressGenerationState(
    Ipv6IdentifierRandomization RandomizeIdentifiers = Ipv6IdentifierRandomization.UseProtocolDefault,
    Ipv6TemporaryAddressGeneration UseTemporaryAddresses = Ipv6TemporaryAddressGeneration.UseProtocolDefault);
