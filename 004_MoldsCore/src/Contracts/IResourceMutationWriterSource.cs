/*
 * Names the writers that may mutate resources, as a read-only collection of strings.
 */
using System.Collections.Generic;

namespace Molds.Core.Contracts;

public interface IResourceMutationWriterSource
{
    IReadOnlyCollection<string> DescribeResourceMutationWriters();
}
