/*
 * Holds one unit's level, HP, stamina, turn gauge (CT), combat stats and down/dead recovery state;
 * Initialize sets the base values and must run before any other use. Stats are read as base plus
 * the net passive bonus kept by AddStatBonus, and Process uses those effective stats to scale
 * outgoing damage by the attack stat and incoming damage by the guard stat. Turn order comes from
 * AdvanceCT filling CT by Speed until it reaches 100, then ConsumeTurn spending 100. GoDown,
 * FailRecovery, Recover, Permadie and FullRecover move the unit between standing, down and dead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Units
{
    public class ResourceLayer : IStateLayer
    {
        public int Level { get; private set; }
        public int MaxHP { get; private set; }
        public int CurrentHP { get; private set; }
        public int MaxStamina { get; private set; }
        public int CurrentStamina { get; private set; }

        // Stats are read as their effective value: base + passive bonus.
        private int _speed, _strength, _resilience, _spellpower, _warding,
                    _resolve, _conditioning, _precision;
        /// <summary>
        /// Net bonus per stat summed over every equipped passive; a stat with no entry has a bonus
        /// of 0.
        /// </summary>
        private readonly Dictionary<CombatStat, int> _statBonus = new Dictionary<CombatStat, int>();
        /// <summary>
        /// Speed floors at 1 rather than 0, so AdvanceCT with a positive multiplier always moves CT
        /// forward and a unit is never stalled for good.
        /// </summary>
        public int Speed       => Mathf.Max(1, _speed       + Bonus(CombatStat.Speed));
        public int Strength    => Mathf.Max(0, _strength    + Bonus(CombatStat.Strength));
        public int Resilience  => Mathf.Max(0, _resilience  + Bonus(CombatStat.Resilience));
        public int Spellpower  => Mathf.Max(0, _spellpower  + Bonus(CombatStat.Spellpower));
        public int Warding     => Mathf.Max(0, _warding     + Bonus(CombatStat.Warding));
        public int Resolve     => Mathf.Max(0, _resolve     + Bonus(CombatStat.Resolve));
        public int Conditioning=> Mathf.Max(0, _conditioning+ Bonus(CombatStat.Conditioning));
        public int Precision   => Mathf.Max(0, _precision   + Bonus(CombatStat.Precision));

        /// <summary>
        /// Passive stat modifiers — a flat bonus to one <see cref="CombatStat"/>, additive
        /// over the base <see cref="StatBlock"/> and clamped at 0. Multiple passives stack.
        /// </summary>
        private int Bonus(CombatStat s) => (_statBonus.TryGetValue(s, out var v) ? v : 0);

        /// <summary>
        /// Adding the same stat twice stacks, and an equip of +2 followed by an unequip of -2
        /// brings the total to 0, which deletes the entry so the dictionary holds only non-zero
        /// bonuses.
        /// </summary>
        public void AddStatBonus(CombatStat stat, int delta)
        {
            _statBonus.TryGetValue(stat, out var cur);
            cur += delta;
            if (cur == 0) _statBonus.Remove(stat);
            else          _statBonus[stat] = cur;
        }

        public float CT { get; private set; }
        /// <summary>
        /// Lowest value voluntary spending may push stamina to; see ModifyStamina.
        /// </summary>
        public int StaminaFloor { get; set; }
        public bool IsAlive => CurrentHP > 0;
        public float StaminaRatio => MaxStamina > 0 ? (float)CurrentStamina / MaxStamina : 0f;

        public bool IsDown { get; private set; }
        public bool IsDead { get; private set; }
        public int RecoveryFails { get; private set; }
        /// <summary>
        /// A downed unit has 0 HP and is not alive, yet it stays in play until it recovers or dies.
        /// </summary>
        public bool InPlay => IsAlive || IsDown;

        public const int MaxRecoveryFails = 3;
        const float RecoveryBaseChance = 0.40f;
        const float RecoveryPerResolve = 0.01f;

        /// <summary>
        /// Example: Resolve 20 gives 0.40 + 0.20 = 0.60; Resolve 55 or more hits the 0.95 cap, and
        /// a negative sum is raised to 0.05.
        /// </summary>
        public float RecoveryChance
            => Mathf.Clamp(RecoveryBaseChance + Resolve * RecoveryPerResolve, 0.05f, 0.95f);

        /// <summary>
        /// Both HP and stamina start full, base stats are floored at 0 (speed at 1), and CT
        /// restarts at 0; passive bonuses already in the dictionary are kept.
        /// </summary>
        public void Initialize(int hp, int stamina, int speed, StatBlock stats, int level = 1)
        {
            Level = level;
            MaxHP = CurrentHP = hp;
            MaxStamina = CurrentStamina = stamina;
            _speed        = Mathf.Max(1, speed);
            _strength     = Mathf.Max(0, stats.Strength);
            _resilience   = Mathf.Max(0, stats.Resilience);
            _spellpower   = Mathf.Max(0, stats.Spellpower);
            _warding      = Mathf.Max(0, stats.Warding);
            _resolve      = Mathf.Max(0, stats.Resolve);
            _conditioning = Mathf.Max(0, stats.Conditioning);
            _precision    = Mathf.Max(0, stats.Precision);
            CT = 0f;
        }

        /// <summary>
        /// Example: Speed 30 needs four calls to reach CT 120 and report ready; ConsumeTurn then
        /// leaves 20, so the overflow carries into the next cycle.
        /// </summary>
        public bool AdvanceCT(float speedMult = 1f)
        {
            CT += Speed * speedMult;
            return CT >= 100f;
        }

        public void ConsumeTurn() => CT -= 100f;
        /// <summary>
        /// Capped at 99 so a set value never makes the unit ready at once; it still needs an
        /// AdvanceCT.
        /// </summary>
        public void SetCT(float value) => CT = Mathf.Clamp(value, 0f, 99f);

        public void ModifyHP(int delta)
        {
            CurrentHP = Mathf.Clamp(CurrentHP + delta, 0, MaxHP);
            // Any heal that lifts HP above 0 also ends the down state.
            if (IsDown && CurrentHP > 0) IsDown = false;
        }

        public void ModifyStamina(int delta, bool voluntary = true)
        {
            // Only voluntary spending respects StaminaFloor; if stamina is already below the
            // floor, the floor drops to the current value so it cannot fall further. Example:
            // stamina 10, floor 4, delta -8 ends at 4.
            int floor = (voluntary && delta < 0) ? Mathf.Min(StaminaFloor, CurrentStamina) : 0;
            CurrentStamina = Mathf.Clamp(CurrentStamina + delta, floor, MaxStamina);
        }

        // Stamina is the action allowance: empties the pool outright.
        public void ExhaustStamina() => CurrentStamina = 0;

        // The character went DOWN: HP at 0, not dead, with a fresh recovery window.
        public void GoDown()
        {
            CurrentHP = 0;
            IsDown = true;
            IsDead = false;
            RecoveryFails = 0; // each fresh down gets a fresh window
        }

        // Back on their feet with at least 1 HP.
        public void Recover()
        {
            IsDown = false;
            CurrentHP = Mathf.Max(1, CurrentHP);
        }

        // Records a failed recovery; reaching MaxRecoveryFails kills the character.
        // Returns true when this fail killed them.
        public bool FailRecovery()
        {
            RecoveryFails++;
            if (RecoveryFails >= MaxRecoveryFails)
            {
                Permadie();
                return true;
            }
            return false;
        }

        // Permanent death: no longer down, dead, HP at 0.
        public void Permadie()
        {
            IsDown = false;
            IsDead = true;
            CurrentHP = 0;
        }

        public void FullRecover()
        {
            IsDown = false;
            IsDead = false;
            RecoveryFails = 0;
            CurrentHP = MaxHP;
        }

        // Passive recovery applied at the start of this character's turn.
        public void ApplyTurnStart(TurnStartContext ctx)
        {
            // Passive stamina is applied as involuntary, so a negative amount can push stamina
            // below StaminaFloor.
            if (ctx.PassiveStaminaRecovery != 0)
                ModifyStamina(ctx.PassiveStaminaRecovery, voluntary: false);
            if (ctx.HpRecovery != 0)
                ModifyHP(ctx.HpRecovery);
        }

        // Effective value of a combat stat.
        public float StatValue(CombatStat s) => s switch
        {
            CombatStat.Strength =>      Strength,
            CombatStat.Resilience =>    Resilience,
            CombatStat.Spellpower =>    Spellpower,
            CombatStat.Warding =>       Warding,
            CombatStat.Speed =>         Speed,
            CombatStat.Resolve =>       Resolve,
            CombatStat.Conditioning =>  Conditioning,
            CombatStat.Precision =>     Precision,
            CombatStat.StaminaRatio =>  StaminaRatio,
            _ => 0f,
        };

        public void Process(object context)
        {
            switch (context)
            {
                case DamageDealContext d:
                {
                    // Outgoing damage grows 2% per point of the attack stat; Strength 25 gives a
                    // factor of 1.5.
                    CombatStat scale = CombatStats.ResolveAttack(d.ScaleStat, d.Category);
                    d.FinalDamage *= 1f + StatValue(scale) * 0.02f;
                    break;
                }
                case DamageReceiveContext r when r.Packet != null:
                {
                    // Records the defender's stamina ratio on the context for steps that run after
                    // this layer.
                    r.DefenderStaminaRatio = StaminaRatio;
                    CombatStat guard = CombatStats.ResolveGuard(r.Packet.GuardStat, r.Packet.Category);
                    // Each guard stat point cuts damage by 0.5%, capped at 75%; a guard stat of 40
                    // gives a factor of 0.8, and 150 or more gives 0.25.
                    r.MitigationMultiplier *= 1f - Mathf.Min(0.75f, StatValue(guard) * 0.005f);
                    break;
                }
            }
        }
    }
}
