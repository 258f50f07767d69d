using Phalanx.Core;
using Phalanx.Units;

namespace Phalanx.Combat
{
    /// <summary>
    /// The mastery tier a caster has unlocked for an ability: the caster's affinity tier
    /// (0 none, 1 Adept, 2 Master, 3 Apex) in the ability's mastery element, capped at
    /// the tiers the ability authors. 0 (the base ability) for units with no progression.
    /// </summary>
    public static class AbilityMastery
    {
        public static int TierFor(Unit caster, AbilityData ability)
        {
            if (caster == null || ability == null || ability.MasteryTierCount == 0) return 0;
            var member = ProgressionTracker.MemberFor(caster);
            if (member == null) return 0;
            int tier = member.Progression.AffinityTier(ability.MasteryElementResolved);
            return System.Math.Min(tier, ability.MasteryTierCount);
        }
    }
}
