/*
 * Puts the current UTC time behind one property, so an implementation other than the system clock
 * can be supplied.
 */
using System;

namespace Molds.Core.Contracts;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
