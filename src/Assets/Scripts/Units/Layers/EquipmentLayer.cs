using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Worn gear in weapon/armour/shield/accessory slots, and the combat
    /// modifiers, affinities and effect lists combined from it.
    /// </summary>
    public class EquipmentLayer : IStateLayer
    {
        public bool CanDualWield { get; set; } = false;

        /// <summary>Equipped item per gear slot — weapon/armour/shield/accessories.</summary>
        private readonly Dictionary<EquipmentSlot, EquipmentItemSO> _slots =
            new Dictionary<EquipmentSlot, EquipmentItemSO>();
        private readonly List<AbilityEffect> _weaponOnHit = new List<AbilityEffect>();
        private readonly List<AbilityEffect> _wornOnHurt = new List<AbilityEffect>();

        /// <summary>Read-only view of the equipped gear.</summary>
        public IReadOnlyDictionary<EquipmentSlot, EquipmentItemSO> Slots => _slots;
        public IReadOnlyList<AbilityEffect> WeaponOnHitEffects => _weaponOnHit;
        public IReadOnlyList<AbilityEffect> WornOnHurtEffects => _wornOnHurt;

        /// <summary>Combined damage types of every weapon equipped.</summary>
        public ElementFlags WeaponDamageTypes { get; private set; }

        // Combined elemental affinities from every equipped item — worn armour/
        // accessories and weapons alike.
        public ElementFlags Resistances { get; private set; }
        public ElementFlags Weaknesses { get; private set; }
        public ElementFlags Absorptions { get; private set; }
        public ElementFlags Immunities { get; private set; }

        // Combined from every equipped item.
        public int HPModifier { get; private set; }
        public int StaminaModifier { get; private set; }
        public int SpeedModifier { get; private set; }
        public int MemoryModifier { get; private set; }

        /// <summary>Summed across every equipped item's <see cref="StatBlock"/>.</summary>
        public StatBlock StatModifiers { get; private set; }

        /// <summary>Summed flat-reduction (armor-class) value across every equipped item.</summary>
        public int FlatArmor { get; private set; }
        /// <summary>Block value summed from equipped non-weapon items (kept distinct from FlatArmor so
        /// Process folds it into BlockAmount rather than the flat reduction).</summary>
        public int ShieldBlockValue { get; private set; }
        /// <summary>Block value summed from equipped weapons.</summary>
        public int WeaponBlockValue { get; private set; }

        /// <summary>Visual animation class — first equipped weapon, else Unarmed.</summary>
        public WeaponAnimClass WeaponAnim
        {
            get
            {
                if (_slots.TryGetValue(EquipmentSlot.MainHand, out var mh) && mh != null
                    && mh.IsWeapon) return mh.WeaponAnim;
                if (_slots.TryGetValue(EquipmentSlot.OffHand, out var oh) && oh != null
                    && oh.IsWeapon) return oh.WeaponAnim;
                return WeaponAnimClass.Unarmed;
            }
        }

        /// <summary>Equip into the item's slot (warns on a replace). Weapons and shields validate dual-wield/two-handed; Accessories try Accessory1 then Accessory2 and warn if both are taken.</summary>
        public bool Equip(EquipmentItemSO item)
        {
            if (item == null) return false;
            EquipmentSlot slot = item.Slot;
            if (slot == EquipmentSlot.Accessory)
            {
                if (!_slots.ContainsKey(EquipmentSlot.Accessory1)) slot = EquipmentSlot.Accessory1;
                else if (!_slots.ContainsKey(EquipmentSlot.Accessory2)) slot = EquipmentSlot.Accessory2;
                else
                {
                    Debug.LogWarning($"[Equipment] no free accessory slot for {item.DisplayName} (both taken).");
                    return false;
                }
            }
            // Weapons: dual-wield/two-handed validation.
            if (slot == EquipmentSlot.MainHand && item.Grip == WeaponGrip.TwoHanded
                && _slots.ContainsKey(EquipmentSlot.OffHand))
            { Debug.LogWarning($"[Equipment] {item.DisplayName} is two-handed but the off-hand is occupied."); return false; }
            if (slot == EquipmentSlot.OffHand)
            {
                if (_slots.TryGetValue(EquipmentSlot.MainHand, out var mh)
                    && mh != null && mh.Grip == WeaponGrip.TwoHanded)
                { Debug.LogWarning($"[Equipment] can't use the off-hand: {mh.DisplayName} is two-handed."); return false; }
                if (item.IsWeapon && !CanDualWield)
                { Debug.LogWarning($"[Equipment] {item.DisplayName} is an off-hand weapon but the unit can't dual-wield."); return false; }
            }
            if (_slots.TryGetValue(slot, out var prev) && prev != null)
                Debug.LogWarning($"[Equipment] {item.DisplayName} replaces {prev.DisplayName} in {slot}.");
            _slots[slot] = item;
            Recompute();
            return true;
        }

        /// <summary>Removes every equipped item.</summary>
        public void Clear()
        {
            _slots.Clear();
            Recompute();
        }

        private void Recompute()
        {
            WeaponDamageTypes = Resistances = Weaknesses = Absorptions = Immunities = ElementFlags.None;
            HPModifier = StaminaModifier = SpeedModifier = MemoryModifier = 0;
            StatModifiers = default;
            FlatArmor = ShieldBlockValue = WeaponBlockValue = 0;
            _weaponOnHit.Clear();
            _wornOnHurt.Clear();
            foreach (var item in _slots.Values)
            {
                if (item == null) continue;
                if (item.IsWeapon)
                {
                    WeaponDamageTypes |= item.DamageTypes;
                    WeaponBlockValue += item.BlockValue;
                    if (item.OnHitEffects != null) _weaponOnHit.AddRange(item.OnHitEffects);
                }
                else
                    ShieldBlockValue += item.BlockValue;
                if (item.OnHurtEffects != null) _wornOnHurt.AddRange(item.OnHurtEffects);
                Resistances |= item.Resistances;
                Weaknesses |= item.Weaknesses;
                Absorptions |= item.Absorptions;
                Immunities |= item.Immunities;
                HPModifier += item.HPModifier;
                StaminaModifier += item.StaminaModifier;
                SpeedModifier += item.SpeedModifier;
                MemoryModifier += item.MemoryBonus;
                StatModifiers += item.StatModifiers;
                FlatArmor += item.FlatArmor;
            }
        }

        // ExecuteDamageStep/MemoryStep flow — tags outgoing physical packets with the
        // weapon damage types, adds FlatArmor and ShieldBlockValue to incoming packets,
        // and adds the equipment Memory bonus.
        public void Process(object context)
        {
            if (context is DamageDealContext dc && dc.Category == AbilityCategory.Physical
                && dc.Packet != null && WeaponDamageTypes != ElementFlags.None)
                dc.Packet.Elements |= WeaponDamageTypes;
            else if (context is DamageReceiveContext rcv)
            {
                rcv.FlatReduction += FlatArmor;
                rcv.BlockAmount += ShieldBlockValue;
            }
            else if (context is MemoryContext mem)
                mem.Memory += MemoryModifier;
        }
    }
}
