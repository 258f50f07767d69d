using System.Collections.Generic;
using Phalanx.Data;
using Phalanx.Party;
using Phalanx.Units;

namespace Phalanx.Core
{
    /// <summary>
    /// Maps this battle's units to the party members they were built from, and turns
    /// their landed actions into long-term growth: class XP on the unit's current class
    /// (<see cref="ProgressionTuning.ClassXpPerAction"/>) and affinity in each element of
    /// the ability (<see cref="ProgressionTuning.AffinityPerUse"/>), written into the
    /// member's <see cref="ProgressionData"/>. Only player-side units grow.
    /// </summary>
    public static class ProgressionTracker
    {
        static readonly Dictionary<Unit, PartyMember> _members = new Dictionary<Unit, PartyMember>();

        /// <summary>Forget the previous battle's units.</summary>
        public static void Reset() => _members.Clear();

        public static void Register(Unit unit, PartyMember member)
        {
            if (unit != null && member != null) _members[unit] = member;
        }

        internal static PartyMember MemberFor(Unit unit) =>
            unit != null && _members.TryGetValue(unit, out var m) ? m : null;

        /// <summary>The template a unit was built from (e.g. what a Siphon captures), or null.</summary>
        public static UnitTemplateSO TemplateFor(Unit unit) => MemberFor(unit)?.Template;

        /// <summary>A landed action: class XP, then affinity per element; publishes
        /// <see cref="ClassXpGainedEvent"/> and <see cref="AffinityGainedEvent"/>.</summary>
        public static void OnAction(Unit unit, AbilityData ability)
        {
            var member = MemberFor(unit);
            if (member == null || ability == null || unit.Faction != Faction.Player) return;

            string jobKey = GameContent.JobKey(UnitBuilder.EffectiveJob(member));
            if (!string.IsNullOrEmpty(jobKey))
            {
                int levels = member.Progression.GainClassXp(jobKey, ProgressionTuning.ClassXpPerAction);
                EventBus.Publish(new ClassXpGainedEvent(unit, ProgressionTuning.ClassXpPerAction, levels,
                    member.Progression.LevelOf(jobKey)));
            }

            ElementFlags elements = ability.MasteryElementResolved;
            foreach (ElementFlags e in System.Enum.GetValues(typeof(ElementFlags)))
            {
                if (e == ElementFlags.None || (elements & e) == 0) continue;
                member.Progression.RaiseAffinity(e, ProgressionTuning.AffinityPerUse);
                EventBus.Publish(new AffinityGainedEvent(unit, e, ProgressionTuning.AffinityPerUse));
            }
        }

        /// <summary>The unit's class XP toward its next level, and that level.</summary>
        public static bool ClassXpProgress(Unit unit, out int xp, out int xpToNext, out int level)
        {
            xp = 0; xpToNext = 0; level = 0;
            var member = MemberFor(unit);
            string jobKey = GameContent.JobKey(UnitBuilder.EffectiveJob(member));
            if (member == null || string.IsNullOrEmpty(jobKey)) return false;
            level = System.Math.Max(1, member.Progression.LevelOf(jobKey));
            xp = member.Progression.Classes.TryGetValue(jobKey, out var p) ? p.Xp : 0;
            xpToNext = ProgressionTuning.XpToNext(level);
            return true;
        }
    }
}
