using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/EquipmentItem")]
    public class EquipmentItemSO : ScriptableObject
    {
        [Header("Identity")]
        public string Id;
        public string DisplayName;
        public EquipmentSlot Slot;
        [Header("Weapon (hand slots only)")]
        public WeaponGrip Grip;               // None for shields/armor
        public WeaponAnimClass WeaponAnim;    // the animation class the equipped weapon's model swings with
        public ElementFlags DamageTypes;      // the weapon's magic elements — summed into every attack's packet.

        [Header("Held visual (hand-slot mesh — weapons + shields)")]
        public GameObject WeaponMesh;                   // prefab attached to the hand socket. NULL = weapon keeps its 2D card
        public Vector3 GripPosition;                    // socket-local offset to the GRIP (metres); rotates with the euler
        public Vector3 GripEuler;                       // socket-local grip rotation (deg)
        public Vector3 BladeTipOffset;                  // local offset to the BLADE TIP — the launch point for melee sends
        public bool BladeTrail;                         // a trail effect over the blade while its animation plays
        public Color BladeTrailColor = new Color(1f, 0.85f, 0.3f); // trail tint (default warm gold)
        public float GripScale = 1f;                             // per-weapon scale override for the in-hand mesh

        [Header("Stat Modifiers (additive)")]
        public int HPModifier;
        public int StaminaModifier;
        public int SpeedModifier;                   // -1 = carrying heavier gear visibly drags you; +1 = swift

        public int MemoryBonus;        // "+memory" points
        
        public StatBlock StatModifiers; // flat stat bonuses while equipped
 
        [Header("Defense")]
        public int FlatArmor;       // fixed soak added into EVERY mitigated hit
        public int BlockValue;                // shield: amount of an incoming BLOCKABLE hit this shield can absorb. 0 = no block contribution.

        [Header("Affinities (OR'd with race) ")]
        public ElementFlags Resistances;
        public ElementFlags Weaknesses;
        public ElementFlags Absorptions;
        public ElementFlags Immunities;
        [Header("Granted abilities")]
        public AbilityData[] GrantedAbilities;  // added to the unit's abilities while equipped
        // ON-HIT / ON-HURT effects: a weapon's OnHitEffects mix into every attack it strikes with;
        // OnHurtEffects fire on the WEARER whenever it is hit (thorns).
        [Header("On-hit (weapons)")]
        [SerializeReference] public AbilityEffect[] OnHitEffects;
        [Header("On-hurt (thorns) — any slot")]
        [SerializeReference] public AbilityEffect[] OnHurtEffects;
        [Header("Passive — granted while equipped")]
        public StatusEffectSO[] GrantedStatuses;
        public bool IsWeapon => Grip != WeaponGrip.None;
     }

     public readonly struct UnitPlacedEvent
     {
         public readonly Unit Unit;
         public readonly Vector2Int Coord;
         public UnitPlacedEvent(Unit unit, Vector2Int coord) { Unit = unit; Coord = coord; }
     }

     public readonly struct UnitMovedEvent
     {
         public readonly Unit Unit;
         public readonly Vector2Int From;
         public readonly Vector2Int To;
         public UnitMovedEvent(Unit unit, Vector2Int from, Vector2Int to) { Unit = unit; From = from; To = to; }
     }
 
}
