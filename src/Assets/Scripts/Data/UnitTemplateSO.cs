/*
 * Authored per-unit definition that ties a race and starting job to the unit's identity,
 * abilities, curated capture rewards, passives, equipment, behavior, visuals, audio cues,
 * footprint and base stats. GameContent indexes templates by UnitName, falling back to the asset
 * name when UnitName is empty.
 */
using Phalanx.Combat;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Data
{
    [CreateAssetMenu(menuName = "Phalanx/UnitTemplate")]
    public class UnitTemplateSO : ScriptableObject
    {
        [Header("Identity")]
        public string UnitName;
        public Faction Faction;
        public Sprite Portrait;
        [Header("Origin")]
        public RaceDataSO Race;
        public JobDataSO StartingJob;
        [Header("Abilities")]
        public AbilityData[] Abilities;

        [Header("Siphon (what this unit grants when CAPTURED)")]
        [Tooltip("Abilities this unit grants on capture — CURATED, opt-in. EMPTY = none (no fallback to its full spellbook). Set the signature drops you want it to teach the party.")]
        public AbilityData[] SiphonYield;
        [Tooltip("Movement modes this unit grants on capture — CURATED, opt-in. EMPTY = none (so you don't learn Fly off every random bird). Set it only on units meant to be a source for that mode.")]
        public MovementModeSO[] SiphonMovementYield;
        [Tooltip("Passives this unit grants on capture — CURATED, opt-in. EMPTY = none.")]
        public PassiveSO[] SiphonPassiveYield;
        [Tooltip("Siphon currency granted on capture. 0 = use the Siphon ability's own Currency (flat default).")]
        [Min(0)] public int SiphonCurrency;

        [Header("Passives")]
        public PassiveSO[] Passives;
        [Header("Equipment")]
        public EquipmentItemSO[] Equipment;

        [Header("Behavior")]
        public UnitBehaviorSO Behavior;

        [Header("Visual")]
        public GameObject Prefab;

        [Header("Audio")]
        public string AttackSfxId;
        public string GuardSfxId;

        [Header("Footprint")]
        [Min(1)] public int FootprintSize = 1;

        /// <summary>
        /// The 0.01 floor keeps the scale above zero in the inspector.
        /// </summary>
        [Min(0.01f)] public float ModelScale = 1f;

        /// <summary>
        /// These Min limits are enforced by the inspector only; values assigned from code are not
        /// clamped.
        /// </summary>
        [Header("Base Stats")]
        [Min(1)] public int BaseHP = 100;
        [Min(0)] public int BaseStamina = 100;
        [Min(1)] public int BaseSpeed = 10;
        /// <summary>
        /// Starts from StatBlock.Defaults rather than a zeroed block.
        /// </summary>
        public StatBlock BaseStats = StatBlock.Defaults;

        [Min(1)] public int BaseLevel = 1;
    }
}
