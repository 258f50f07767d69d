using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Equipped actives plus one movement ability.
    /// Spellbook = what's known; Loadout = what's equipped.
    /// </summary>
    public class LoadoutLayer : IStateLayer
    {
        private readonly List<string> _equipped = new List<string>();
        private string _movementId;
        private MovementModeSO _movement;

        /// <summary>The equipped active ability ids, in slot order.</summary>
        public IReadOnlyList<string> Actives => _equipped;

        /// <summary>The equipped movement mode id, or null (no movement).</summary>
        public string MovementId => _movementId;

        /// <summary>The equipped movement ability, or null.</summary>
        public MovementModeSO EquippedMovement => _movement;

        public bool HasActive(string id) => !string.IsNullOrEmpty(id) && _equipped.Contains(id);

        public bool EquipActive(string id)
        {
            if (string.IsNullOrEmpty(id) || _equipped.Contains(id)) return false;
            _equipped.Add(id);
            return true;
        }

        public void UnequipActive(string id) { _equipped.Remove(id); }

        public void SetMovement(string id) { _movementId = string.IsNullOrEmpty(id) ? null : id; }

        /// <summary>Equip a movement ability (a MovementModeSO). Null clears the equipped movement.</summary>
        public void SetEquippedMovement(MovementModeSO mode) {
            _movement = mode;
            _movementId = mode != null ? mode.Key : null;
        }

        /// <summary>Clear the equipped movement ability.</summary>
        public void ClearMovement() { _movement = null; _movementId = null; }

        public void Clear() { _equipped.Clear(); _movementId = null; _movement = null; }

        // ExecuteMovementStep flow — offer your equipped movement (override semantics).
        public void Process(object context)
        {
            if (context is MovementContext mv && _movement != null) mv.OfferEquipped(_movement);
        }
    }
}
