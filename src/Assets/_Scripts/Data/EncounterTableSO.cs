using System;
using UnityEngine;

namespace Phalanx.Data
{
    /// <summary>
    /// A weighted roster of ENEMY units, with a min/max headcount an encounter draws
    /// from it.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/EncounterTable")]
    public class EncounterTableSO : ScriptableObject
    {
        [Serializable]
        public struct Entry
        {
            public UnitTemplateSO Enemy;
            [Min(1)] public int Weight;   // relative chance this enemy is drawn
        }

        [Header("Roster (weighted draw)")]
        public Entry[]  Roster;
        [Header("How many spawn")]
        [Min(1)] public int MinEnemies = 3;
        [Min(1)] public int MaxEnemies = 5;
    }
}
