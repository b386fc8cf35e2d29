/*
 * For a given execution context, describes the targets a tweak may mutate as a read-only
 * collection.
 */
using System.Collections.Generic;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface IMutationTargetSource
{
    IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context);
}
