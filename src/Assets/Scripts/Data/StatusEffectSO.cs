using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/StatusEffect")]
    public class StatusEffectSO : ScriptableObject
    {
        [Header("Identity")]
        public string        Id;
        public string        DisplayName;
        public Sprite        Icon;
        public StatusPolarity Polarity;

        [TextArea(2, 3)]
        public string        Description;

        public StatusStacking Stacking;

        [Header("Per-turn (OnTurnStart)")]
        [Min(0)] public int   DamagePerTurn;         // damage over time, applied at turn start
        public ElementFlags Element;                 // element of the damage over time; default (no element) = physical
        [Min(0)] public int HealPerTurn;             // heal over time, applied at turn start
        public bool PreventsAction;                  // Stun/Sleep/Petrified: no action and no movement this turn
        public bool PreventsMovement;                // Frozen/Petrified/Hold/Root: no movement this turn

        public bool PreventsReaction;   // blocks taking reactions
        public bool PreventsCasting;    // blocks casting spells
        public bool ImmuneToForcedMove; // shove/pull silently fail
        public bool SuppressStaminaRecovery; // blocks passive stamina recovery at turn start
        [Min(0)] public int ShieldAmount;            // flat damage sponge; seeds the runtime shield

        [Header("Block stance (Raise Shield)")]
        [Min(0)] public int BlockChanceBonus;        // flat add to block chance on physical hits, capped at 95
        [Min(0)] public int BlockAmountBonus;        // flat add to block amount on physical hits

        [Header("Reflect (OnDamageTaken)")]
        [Range(0f, 1f)] public float ReflectFraction;      // fraction of the incoming damage sent back to the attacker
        public ElementFlags ReflectElements;                            // incoming element must be any of these (None = any element/physical)
        public bool ReflectSpellsOnly;                                  // reflect only spell damage

        public bool  Cleansable = true;              // false -> Cleanse skips it
        [Header("Lifecycle")]
        [Min(-1)] public int DefaultDuration = 3;    // −1 = permanent
        public StatusHook    Hooks = StatusHook.OnTurnStart;

        [Header("Defensive (OnDamageTaken)")]
        [Min(0f)] public float IncomingDamageMult = 1f; // multiplier on incoming damage — defensive postures

        [Header("Initiative")]
        [Min(0f)] public float CTGainMult = 1f;               // multiplier on CT gain
    }
}
