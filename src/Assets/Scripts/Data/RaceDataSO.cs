/*
 * Authored race asset holding identity, movement mode, flat stat modifiers, elemental affinity
 * flags, healing inversion, race abilities, the allowed jobs, an evolution link and jump height.
 */
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Data
{
    [CreateAssetMenu(menuName = "Phalanx/RaceData")]
    public class RaceDataSO : ScriptableObject
    {
        [Header("Identity")]
        public string RaceName;
        [Header("Movement")]
        public MovementModeSO Movement;
        [Header("Stat Modifiers")]
        public int HPModifier;
        public int StaminaModifier;
        public int SpeedModifier;
        public StatBlock StatModifiers;

        [Header("Elemental Affinities")]
        public ElementFlags Resistances;
        public ElementFlags Weaknesses;
        public ElementFlags Absorptions;
        public ElementFlags Immunities;

        [Header("Healing")]
        public bool InvertsHealing;

        [Header("Abilities")]
        public AbilityData[] RaceAbilities;

        [Header("Jobs")]
        public JobDataSO[] AvailableJobs;

        /// <summary>
        /// EvolvesInto references another race asset, so races can chain; the requirements are free
        /// text.
        /// </summary>
        [Header("Evolution")]
        public RaceDataSO EvolvesInto;
        [TextArea(1, 3)]
        public string EvolutionRequirements;

        /// <summary>
        /// New assets start at 2, and the inspector keeps the value non-negative.
        /// </summary>
        [Min(0)] public int JumpHeight = 2;
    }
}
