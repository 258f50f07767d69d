using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Inherent (non-gear) traits: race identity, movement ability, jump height
    /// and elemental affinities.
    /// </summary>
    public class RaceLayer : IStateLayer
    {
        private const float WeaknessMult = 2f;
        private const float ResistMult = 0.5f;

        public string RaceName { get; private set; } = "Undefined";

        /// <summary>Current movement ability.</summary>
        public MovementModeSO Movement { get; private set; }

        /// <summary>Base jump height.</summary>
        public int JumpHeight { get; private set; } = 2;

        /// <summary>
        /// True while the unit may choose an evolution path. Set from progression
        /// so the UI can offer the choice; cleared on any race change.
        /// </summary>
        public bool EvolutionAvailable { get; private set; }

        /// <summary>Elemental resistance/weakness/absorb/immunity profile.</summary>
        public ElementFlags Resistances { get; private set; }
        public ElementFlags Weaknesses { get; private set; }
        public ElementFlags Absorptions { get; private set; }
        public ElementFlags Immunities { get; private set; }

        /// <summary>When true, healing packets targeting this unit are converted into damage by RaceLayer.Process.</summary>
        public bool InvertsHealing { get; private set; }

        public void SetInvertsHealing(bool value) => InvertsHealing = value;

        public void SetMovement(string raceName, MovementModeSO movement, int jumpHeight = 2)
        {
            RaceName = raceName;
            Movement = movement;
            JumpHeight = jumpHeight;
            EvolutionAvailable = false;
        }

        public void SetAffinities(ElementFlags resistances, ElementFlags weaknesses,
                                  ElementFlags absorptions, ElementFlags immunities = ElementFlags.None)
        {
            Resistances = resistances; Weaknesses = weaknesses;
            Absorptions = absorptions; Immunities = immunities;
        }

        public void SetEvolutionAvailable(bool available) => EvolutionAvailable = available;

        // ExecuteMovementStep/ExecuteDamageStep flow — racial identity owns the movement-mode
        // offer and jump height, the elemental multiplier fold (Absorb/Immune/weak/resist),
        // and healing inversion.
        public void Process(object context)
        {
            if (context is MovementContext mv) { mv.Offer(Movement); mv.JumpHeight = JumpHeight; }
            else if (context is DamageReceiveContext rcv && rcv.Packet != null) ApplyElemental(rcv);
            else if (context is HealReceiveContext heal && heal.Kind == EffectType.Heal && InvertsHealing)
                heal.InvertToDamage = true;
        }

        private void ApplyElemental(DamageReceiveContext rcv)
        {
            ElementFlags elements = rcv.Packet.Elements;
            if (elements == ElementFlags.None) return;
            if ((Absorptions & elements) != 0) { rcv.WasAbsorbed = true; return; }
            if ((Immunities & elements) != 0) { rcv.WasImmune = true; rcv.ElementMultiplier = 0f; return; }
            // Aggregate weak/resist multipliers across ALL set bits in `elements`, so a
            // multi-element damage packet checks every element bit against this unit's profile.
            float combinedMult = 1f;
            foreach (ElementFlags element in AllElements)
            {
                if ((elements & element) == 0) continue;
                if ((Weaknesses & element) != 0) combinedMult *= WeaknessMult;
                if ((Resistances & element) != 0) combinedMult *= ResistMult;
            }
            rcv.ElementMultiplier *= combinedMult;
        }

        /// <summary>Every individual element bit <see cref="ApplyElemental"/> checks against
        /// Resistances/Weaknesses.</summary>
        private static readonly ElementFlags[] AllElements = new[]
        {
            ElementFlags.Fire, ElementFlags.Frost, ElementFlags.Poison, ElementFlags.Lightning,
            ElementFlags.Holy, ElementFlags.Dark, ElementFlags.Earth, ElementFlags.Bludgeon,
            ElementFlags.Piercing, ElementFlags.Slashing, ElementFlags.Arcane,
        };
    }
}
