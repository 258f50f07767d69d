using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Data
{
    /// <summary>
    /// Per-level spoils: a weighted roll that may or may not produce an
    /// item. Weights are small integers — readable in the inspector.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/LootTable")]
    public class LootTableSO : ScriptableObject
    {
        public Entry[] Entries;

        /// <summary>Weight of the "nothing found" outcome in every roll.</summary>
        [Min(0)] public int NothingWeight;

        /// <summary>How many rolls a won battle gets.</summary>
        [Min(0)] public int RollsPerVictory = 1;

        [System.Serializable]
        public struct Entry
        {
            public EquipmentItemSO Item;
            [Min(1)] public int Weight;
        }

        /// <summary>Draw one item (or none) from the weighted table.</summary>
        public EquipmentItemSO Roll(System.Random rng)
        {
            int total = Mathf.Max(0, NothingWeight);
            if (Entries != null)
                foreach (var e in Entries)
                    if (e.Item != null) total += Mathf.Max(1, e.Weight);
            // With no weight at all, the roll draws nothing from rng and returns null.
            if (total <= 0) return null;

            int pick = rng.Next(total);
            // Example: NothingWeight 2 with entries weighted 3 and 5 gives a total of 10. Picks
            // 0–1 find nothing, 2–4 give the first item and 5–9 give the second.
            if (pick < NothingWeight) return null;
            pick -= Mathf.Max(0, NothingWeight);
            if (Entries != null)
                foreach (var e in Entries)
                {
                    if (e.Item == null) continue;
                    pick -= Mathf.Max(1, e.Weight);
                    if (pick < 0) return e.Item;
                }
            return null;
        }
    }
}
