/*
 * Holds one held-back skill award: the character, the skill as an int, and the experience factor.
 */
namespace LanbeNor;

internal sealed class DeferredExperience
{
    internal DeferredExperience(object actor, int skill, float factor)
    {
        Actor = actor;
        Skill = skill;
        Factor = factor;
    }

    internal object Actor { get; }

    internal int Skill { get; }

    internal float Factor { get; }
}
