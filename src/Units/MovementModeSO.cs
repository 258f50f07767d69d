using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/MovementMode")]
    public class MovementModeSO : ScriptableObject
    {
        [Header("Identity")]
        public string        DisplayName;
        public Sprite        Icon;
        public string        Id;
        public bool          ClearsObstacles;
        public bool          Airborne;
        /// <summary>Memory spent to equip this movement mode (it competes with actives/reactions/passives for the unit's Memory budget). The free "slither" floor is having none equipped.</summary>
        [Header("Loadout"), Tooltip("Memory spent to equip this movement mode (it competes with actives/reactions/passives for the unit's Memory budget). The free 'slither' floor is having none equipped."), Min(0)]
        public int           MemoryCost = 1;

        /// <summary>Max UPWARD step (height units) this mode can scale in one move — a
        /// climber scaling cliffs. 0 = fall back to the unit's JumpHeight stat (a normal
        /// walker). Does NOT widen gap leaps.</summary>
        [Tooltip("Max UPWARD step (height units) this mode can scale in one move — a climber scaling cliffs. 0 = fall back to the unit's JumpHeight stat (a normal walker). Does NOT widen gap leaps.")]
        public int           ClimbHeight;
        /// <summary>Traversal pace in tiles per second — lower is a slower, heavier mover.
        /// Drives WalkPath; 0 falls back to a default. Jump arcs traverse slower still.</summary>
        [Header("Traversal"), Tooltip("Traversal pace in tiles per second — lower is a slower, heavier mover. Drives WalkPath; 0 falls back to a default. Jump arcs traverse slower still.")]
        public float         MoveSpeed = 4f;
        /// <summary>Blink movement: reach any STANDABLE tile in line of
        /// sight within range, ignoring walls/height/gaps and the path
        /// between. No fall damage, no crossing-tile hazards. Range = move
        /// range + RangeBonus.</summary>
        [Tooltip("Blink movement: reach any STANDABLE tile in line of sight within range, ignoring walls/height/gaps and the path between. No fall damage, no crossing-tile hazards. Range = move range + RangeBonus.")]
        public bool          Teleports;
        /// <summary>Extra reach in tiles this mode grants over the unit's
        /// stamina-derived move range (used by Teleport — "the ability gives +2").</summary>
        [Tooltip("Extra reach in tiles this mode grants over the unit's stamina-derived move range (used by Teleport — 'the ability gives +2').")]
        public int           RangeBonus;
        [Header("Granted Affinities")]
        public ElementFlags  Resistances;
        public ElementFlags  Weaknesses;
        public ElementFlags  Absorptions;
        public ElementFlags  Immunities;
        /// <summary>When a unit has several movement sources, the highest Priority wins.</summary>
        [Tooltip("When a unit has several movement sources, the highest Priority wins.")]
        public int           Priority;
        public VerticalMode  Vertical = VerticalMode.GroundedJump;

        public string Key => !string.IsNullOrEmpty(Id) ? Id : name;
    }
}
