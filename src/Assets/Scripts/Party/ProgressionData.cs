using System;
using System.Collections.Generic;
using Phalanx.Data;
using Phalanx.Units;

namespace Phalanx.Party
{
    /// <summary>
    /// One class's standing on one unit: how many combat levels it has beaten (the level is what gates the
    /// ranked action-extensions) and the raw XP toward the next one.
    /// </summary>
    [Serializable]
    public class ClassProgress
    {
        /// <summary>XP accrued toward the NEXT class level (resets to 0 on each level-up).</summary>
        public int Xp;
        /// <summary>Combat level of this class on its host — 1–20. At 20, XP stops accruing.</summary>
        public int Level = 1;
    }

    /// <summary>
    /// Persistent, per-roster-slot *growth* — lives on the unit and is saved with it.
    ///
    ///   • Class level/XP — XP per action → level up (max 20).
    ///   • Elemental affinity — points per element, sectioned into Adept/Master/Apex tiers.
    ///   • Spell catalog — spells *learned* by study, plus learned movement options and passives.
    /// </summary>
    [Serializable]
    public class ProgressionData
    {
        /// <summary>Template key of the class hosted this run. Empty = base class (no extension menu).</summary>
        public string CurrentClassId;

        /// <summary>Despair stage this unit's *race* has reached (template key like CurrentClassId).
        /// Empty = human/none.</summary>
        public string RaceStageId;

        /// <summary>Per-class level cap.</summary>
        public const int MaxClassLevel = 20;
        // Affinity tier thresholds.
        public const int AffinityAdept  = 25;
        public const int AffinityMaster = 50;
        public const int AffinityApex   = 100;

        /// <summary>XP needed to advance FROM a level — routes through ProgressionTuning.</summary>
        public static int XpToNext(int level) => ProgressionTuning.XpToNext(level);

        /// <summary>Per-class growth, keyed by the class's UnitTemplateSO key (GameContent.TemplateKey).</summary>
        public Dictionary<string, ClassProgress> Classes = new();

        /// <summary>The growth entry for a class — created on demand (read paths use TryGetValue instead).</summary>
        public ClassProgress Class(string jobId)
        {
            if (string.IsNullOrEmpty(jobId)) return null;
            if (!Classes.TryGetValue(jobId, out var p)) Classes[jobId] = p = new ClassProgress();
            return p;
        }

        /// <summary>Combat level of a class on this unit — 0 = never practiced (ranked actions locked).</summary>
        public int LevelOf(string jobId) => !string.IsNullOrEmpty(jobId) && Classes.TryGetValue(jobId, out var p) ? p.Level : 0;

        /// <summary>Add class XP, levelling up while it covers the next threshold. Returns the levels gained;
        /// at the cap the leftover XP is dropped.</summary>
        public int GainClassXp(string jobId, int xp)
        {
            if (string.IsNullOrEmpty(jobId) || xp <= 0) return 0;
            var p = Class(jobId);
            int gained = 0;
            p.Xp += xp;
            while (p.Level < MaxClassLevel && p.Xp >= XpToNext(p.Level))
            {
                p.Xp -= XpToNext(p.Level);
                p.Level++;
                gained++;
            }
            if (p.Level >= MaxClassLevel) p.Xp = 0;
            return gained;
        }

        /// <summary>Per-element affinity points. No decay.</summary>
        public Dictionary<ElementFlags, int> Affinity = new();

        /// <summary>Affinity points on one (single) element.</summary>
        public int AffinityPoints(ElementFlags e) => Affinity.TryGetValue(e, out var p) ? p : 0;

        /// <summary>Add affinity points to an element (no-op for ElementFlags.None).</summary>
        public void RaiseAffinity(ElementFlags e, int points)
        {
            if (e == ElementFlags.None || points <= 0) return;
            Affinity[e] = AffinityPoints(e) + points;
        }

        /// <summary>The element's tier on this unit: 0 none, 1 Adept, 2 Master, 3 Apex.</summary>
        public int AffinityTier(ElementFlags e)
        {
            int p = AffinityPoints(e);
            return p >= AffinityApex ? 3 : p >= AffinityMaster ? 2 : p >= AffinityAdept ? 1 : 0;
        }

        /// <summary>Catalog spells LEARNED by study (shops) — keyed by AbilityDefinition.AbilityId, like
        /// Reactions/Passives.</summary>
        public List<string> LearnedSpells = new();

        public bool HasLearned(string abilityId) => abilityId != null && LearnedSpells.Contains(abilityId);

        public void Learn(string abilityId)
        {
            if (!string.IsNullOrEmpty(abilityId) && !LearnedSpells.Contains(abilityId)) LearnedSpells.Add(abilityId);
        }

        /// <summary>Movement options LEARNED by study in a shop.</summary>
        public List<string> LearnedMovement = new();
        public bool HasLearnedMovement(string id) => id != null && LearnedMovement.Contains(id);
        public void LearnMovement(string id) { if (!string.IsNullOrEmpty(id) && !LearnedMovement.Contains(id)) LearnedMovement.Add(id); }

        /// <summary>Passives LEARNED by study in a shop.</summary>
        public List<string> LearnedPassives = new();
        public bool HasLearnedPassive(string id) => id != null && LearnedPassives.Contains(id);
        public void LearnPassive(string id) { if (!string.IsNullOrEmpty(id) && !LearnedPassives.Contains(id)) LearnedPassives.Add(id); }
    }

    /// <summary>The progression balance block: the XP curve, the per-action grants, the level cap, the
    /// affinity tier thresholds and the learning cost.</summary>
    public static class ProgressionTuning
    {
        /// <summary>Class XP an action on the unit's OWN class nets (others get 0).</summary>
        public const int ClassXpPerAction = 12;

        /// <summary>Affinity points a used spell grants EACH of its elements.</summary>
        public const int AffinityPerUse = 3;

        public const int MaxClassLevel = 20;
        public const int AffinityAdept  = 25;
        public const int AffinityMaster = 50;
        public const int AffinityApex   = 100;

        /// <summary>The one-time Siphon cost of learning.</summary>
        public const int LearnCost = 50;

        /// <summary>XP to advance FROM a level — linear, AffinityApex per level (level 0 counts as 1).</summary>
        public static int XpToNext(int level) => AffinityApex * Math.Max(1, level);
    }
}
