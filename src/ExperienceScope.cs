/*
 * Per-thread stack of experience scopes: Enter makes a new scope current and links the one it
 * replaces, and Restore makes that earlier scope current again, so nested calls must restore in
 * reverse order. A scope belongs to one actor, compared by reference, and may carry a batch
 * object. Observe keeps per biome index the highest multiplier seen for that actor, and Scale
 * multiplies a factor by the best of those after the biome bonus. TryDefer holds at most one award
 * until TakeDeferred clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanbeNor;

internal sealed class ExperienceScope
{
    /// <summary>
    /// ThreadStatic keeps scopes opened on different threads apart.
    /// </summary>
    [ThreadStatic]
    private static ExperienceScope current;

    private readonly ExperienceScope previous;
    private readonly object actor;
    private readonly object batch;
    private readonly Dictionary<int, float> multipliers = new Dictionary<int, float>();
    private DeferredExperience deferred;

    private ExperienceScope(object actor, int skill, object batch)
    {
        this.actor = actor;
        this.batch = batch;
        Skill = skill;
        previous = current;
    }

    internal static ExperienceScope Current => current;

    internal int Skill { get; }

    internal static ExperienceScope Enter(object actor, int skill, object batch = null)
    {
        return current = new ExperienceScope(actor, skill, batch);
    }

    internal bool Matches(object candidate)
    {
        return actor == candidate;
    }

    internal bool IsBatch(object candidate)
    {
        return batch != null && batch == candidate;
    }

    internal bool TryDefer(object candidate, int skill, float factor, object sourceBatch)
    {
        if (!IsBatch(sourceBatch) || !Matches(candidate) || deferred != null)
        {
            return false;
        }

        deferred = new DeferredExperience(candidate, skill, factor);
        return true;
    }

    internal DeferredExperience TakeDeferred()
    {
        var taken = deferred;
        deferred = null;
        return taken;
    }

    internal void Observe(object candidate, float targetMultiplier, int biomeIndex = 0)
    {
        if (Matches(candidate))
        {
            multipliers[biomeIndex] = multipliers.TryGetValue(biomeIndex, out var existing)
                ? Math.Max(existing, targetMultiplier)
                : targetMultiplier;
        }
    }

    internal float Scale(object candidate, float factor, float skillPosition = 0f)
    {
        if (!Matches(candidate) || multipliers.Count <= 0)
        {
            return factor;
        }

        return factor * multipliers.Max(target => target.Value * ExperienceRules.BiomeMultiplier(target.Key, skillPosition));
    }

    internal void Restore()
    {
        current = previous;
    }
}
