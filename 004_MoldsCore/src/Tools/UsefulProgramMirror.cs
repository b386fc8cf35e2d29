using System;

namespace Molds.Core.Tools;

/// <summary>One alternative package location with its expected SHA-256 hash.</summary>
public sealed record UsefulProgramMirror(
	Uri Uri,
	string? Sha256,
	string Label);
