using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>
    /// AI tuning data — the asset half of the behavior pair. <see cref="AddTo"/> puts a <see cref="UnitBehavior"/> with the same
    /// tuning on a unit's GameObject.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/Behavior")]
    public class UnitBehaviorSO : ScriptableObject
    {
        /// <summary>
        /// At the maximum of 5, each fall point weighs 0.5 when moving and each self-damage point
        /// 1.5 when striking. At 0 both are ignored.
        /// </summary>
        [Header("Movement")]
        [Tooltip("0 = reckless (rush, ignore self-damage), 5 = never takes avoidable self-damage. Weighs fall damage "
               + "when repositioning and thorns/reflect when choosing a target.")]
        [Range(0, 5)] public int SelfPreservation = 2;

        [Header("Support (leave at 0 for a pure aggressor)")]
        [Tooltip("Mend an ally at or below this HP fraction. 0 = never heals.")]
        [Range(0f, 1f)] public float HealThreshold = 0f;
        /// <summary>
        /// Only consulted when HealThreshold is above 0, no heal fits, and the patient's race
        /// inverts healing.
        /// </summary>
        [Tooltip("Self-drain an undead ally this critical to heal it (the sacrifice play). 0 = never.")]
        [Range(0f, 1f)] public float DireThreshold = 0f;
        /// <summary>
        /// Compared as (HP − predicted recoil) / MaxHP, so it is a fraction of max HP, not of
        /// current HP.
        /// </summary>
        [Tooltip("Never let the sacrifice recoil drop self below this HP fraction.")]
        [Range(0f, 1f)] public float SelfSafetyFloor = 0.3f;

        /// <summary>
        /// Timid wins over every other setting here; the unit never attacks.
        /// </summary>
        [Header("Non-combatant")]
        [Tooltip("A protected VIP / civilian: never attacks, just flees the nearest enemy. Overrides the support/engage phases. "
               + "Use for escort targets like Lord Merrow.")]
        public bool Timid = false;

        /// <summary>Adds a <see cref="UnitBehavior"/> to <paramref name="go"/>, copying this asset's tuning field by field.</summary>
        public UnitBehavior AddTo(GameObject go)
        {
            // Each call adds another component. Any tuning field added to either class must also
            // be copied below, or the spawned unit keeps the component's defaults.
            var behavior = go.AddComponent<UnitBehavior>();
            behavior.SelfPreservation = SelfPreservation;
            behavior.HealThreshold = HealThreshold;
            behavior.DireThreshold = DireThreshold;
            behavior.SelfSafetyFloor = SelfSafetyFloor;
            behavior.Timid = Timid;
            return behavior;
        }
    }
}
