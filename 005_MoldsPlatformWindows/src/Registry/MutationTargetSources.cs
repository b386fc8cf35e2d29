/*
 * Merges the mutation targets declared by a set of child tweaks into one list, for a grouped
 * action that must declare its complete target set. It fails outright instead of returning a
 * partial set: a child that is not an IMutationTargetSource, a null collection and a null target
 * each throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Registry;

internal static class MutationTargetSources
{
    public static IReadOnlyCollection<MutationTarget> Union(
        TweakExecutionContext context,
        IEnumerable<ITweak> children)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(children);

        // The children are all checked for a target declaration before any of them is asked for
        // targets, so one undeclared child stops the merge before DescribeMutationTargets runs on
        // any child.
        var sources = children.Select(child => child as IMutationTargetSource
            ?? throw new InvalidOperationException(
                "A grouped action cannot declare complete targets while a selected child has no target declaration.")).ToArray();
        var targets = new List<MutationTarget>();
        foreach (var source in sources)
        {
            foreach (var target in source.DescribeMutationTargets(context)
                     ?? throw new InvalidOperationException(
                         "A child target declaration returned no collection."))
            {
                if (target is null)
                {
                    throw new InvalidOperationException(
                        "A child target declaration contains an invalid target.");
                }

                targets.Add(target);
            }
        }

        // Keeps the first target seen for each Identity, in child order; if two children declare
        // the same identity, the later one is dropped.
        return targets.DistinctBy(static target => target.Identity).ToArray();
    }
}
