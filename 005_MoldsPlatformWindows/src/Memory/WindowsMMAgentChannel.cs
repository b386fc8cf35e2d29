/*
 * Request record for the MMAgent channel, carrying an id, an operation and an optional expected
 * identity.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Memory;

internal sealed record MMAgentChannelRequest(
    Guid RequestId, MMAgentChannelOperation Operation, MMAgentResourceIdentity? Expected);
