using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Equipped passive abilities, aggregated across all slots. Equipping
    /// instantiates a runtime effect from its data asset.
    /// </summary>
    public class PassiveLoadoutLayer : IStateLayer
    {
        private class Entry { public string Id; public int Cost; public PassiveEffect Effect; }
        private readonly List<Entry> _equipped = new List<Entry>();

        public int Count => _equipped.Count;
        public int MemoryUsed => _equipped.Sum(e => e.Cost);
        public bool Has(string id) => _equipped.Any(e => e.Id == id);

        public IEnumerable<string> EquippedIds => _equipped.Select(e => e.Id);

        /// <summary>Equip a passive SO. False if it has no behaviour or is already equipped.</summary>
        public bool Equip(PassiveSO passive, Unit owner)
        {
            if (passive == null) return false;
            var effect = passive.CreateEffect();
            if (effect == null || Has(effect.Id)) return false;
            effect.OnEquip(owner);
            _equipped.Add(new Entry { Id = effect.Id, Cost = Mathf.Max(0, passive.Cost), Effect = effect });
            return true;
        }

        public void Unequip(string id)
        {
            foreach (var e in _equipped) if (e.Id == id) e.Effect.OnUnequip();
            _equipped.RemoveAll(e => e.Id == id);
        }

        // Every equipped passive processes the context; on a MemoryContext their
        // memory bonuses are added on top.
        public void Process(object context)
        {
            foreach (var e in _equipped) e.Effect.Process(context);
            if (context is MemoryContext mem) foreach (var e in _equipped) mem.Memory += e.Effect.MemoryBonus;
        }

        /// <summary>Product of every equipped passive's stamina-cost multiplier for the given ability category.</summary>
        public float StaminaCostMultiplier(AbilityCategory category)
        {
            float mult = 1f;
            foreach (var e in _equipped) mult *= e.Effect.StaminaCostMultiplier(category);
            return mult;
        }

        /// <summary>Every equipped passive's bonus on-hit effects, concatenated.</summary>
        public IEnumerable<AbilityEffect> OnHitEffects
        {
            get { foreach (var e in _equipped) foreach (var x in e.Effect.OnHitEffects) yield return x; }
        }
    }
}
