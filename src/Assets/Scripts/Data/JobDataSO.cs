using System.Collections.Generic;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Data
{
    [CreateAssetMenu(menuName = "Phalanx/JobData")]
    public class JobDataSO : ScriptableObject
    {
        [Header("Identity")]
        public string JobName;

        [Header("Stat Modifiers (flat, while this is the active class)")]
        public int HPModifier;
        public int StaminaModifier;
        public int SpeedModifier;
        public StatBlock StatModifiers;

        [Header("Per-Level Growth (class-flavored; × class level, cumulative across every class trained)")]
        public int HPPerLevel;
        public int StaminaPerLevel;
        public int SpeedPerLevel;
        public StatBlock GrowthPerLevel;

        [Header("Abilities — per entry: Innate / unlocked by class Level / unlocked by Siphon (learnable pool)")]
        public JobAbilityGrant[] AbilityGrants;

        [Header("Legacy (auto-migrated into AbilityGrants as Innate — removed later)")]
        public AbilityData[] JobAbilities;

        /// <summary>Abilities this class grants at spawn: every Innate entry, plus any Level entry whose class Level has reached its UnlockLevel. Falls back to the legacy JobAbilities when no AbilityGrants are authored.</summary>
        public IEnumerable<AbilityData> GrantedAtSpawn(int classLevel)
        {
            if (AbilityGrants != null && AbilityGrants.Length > 0)
            {
                foreach (var g in AbilityGrants)
                    if (g.Ability != null && (g.Unlock == JobAbilityUnlock.Innate
                        || (g.Unlock == JobAbilityUnlock.Level && classLevel >= Mathf.Max(1, g.UnlockLevel))))
                        yield return g.Ability;
                yield break;
            }
            if (JobAbilities != null)
                foreach (var a in JobAbilities)
                    if (a != null) yield return a;
        }

        /// <summary>The learnable pool (Siphon-unlocked entries). Always empty on the LEGACY path (no JobAbilityGrant = nothing to learn).</summary>
        public IEnumerable<AbilityData> LearnablePool()
        {
            if (AbilityGrants == null) yield break;
            foreach (var g in AbilityGrants)
                if (g.Ability != null && g.Unlock == JobAbilityUnlock.Siphon) yield return g.Ability;
        }

        /// <summary>Every ability this class authors.</summary>
        public IEnumerable<AbilityData> AllAbilities()
        {
            if (AbilityGrants != null && AbilityGrants.Length > 0)
            {
                foreach (var g in AbilityGrants)
                    if (g.Ability != null) yield return g.Ability;
                yield break;
            }
            if (JobAbilities != null)
                foreach (var a in JobAbilities)
                    if (a != null) yield return a;
        }
    }
}
