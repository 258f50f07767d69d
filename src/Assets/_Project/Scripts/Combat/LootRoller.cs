/*
 * Grants random equipment to the party when a battle ends in victory, and keeps the items from the
 * latest battle in a static list for display. The component listens for the battle-end event only
 * while enabled. The number of draws from the level's loot table is the table's own roll count
 * plus a bonus based on the enemy count.
 */
using System;
using System.Collections.Generic;
using Phalanx.Core;
using Phalanx.Data;
using Phalanx.Party;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Combat
{
    public class LootRoller : MonoBehaviour
    {
        /// <summary>
        /// Static, so every instance shares it and LastSpoils can read it without a reference to
        /// this component.
        /// </summary>
        private static readonly List<EquipmentItemSO> _last = new List<EquipmentItemSO>();

        private void OnEnable()
        {
            EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
        }
        private void OnDisable()
        {
            EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);
        }

        private void OnBattleEnded(BattleEndedEvent e)
        {
            _last.Clear();                                   // a loss yields no spoils
            if (e.Result != BattleResult.Victory) return;

            LevelDataSO level = SceneLoader.Instance != null ? SceneLoader.Instance.PendingLevel : null;
            LootTableSO table = level != null ? level.LootTable : null;
            PartyState party = PartyState.Instance;
            if (table == null || party == null) return;

            // A negative table count clamps to zero. For example, 3 rolls with 9 enemies gives 3 +
            // 9/4 = 5 draws.
            int rolls = Mathf.Max(0, table.RollsPerVictory) + BonusRolls();
            System.Random rng = new System.Random();
            for (int i = 0; i < rolls; i++)
            {
                EquipmentItemSO item = table.Roll(rng);
                if (item == null) continue;                  // that roll yielded nothing
                party.AddItem(GameContent.ItemKey(item), 1);
                _last.Add(item);
            }
        }

        /// <summary>
        /// Returns the live list, which is cleared and refilled at the next battle end.
        /// </summary>
        public static IReadOnlyList<EquipmentItemSO> LastSpoils { get { return _last; } }

        private static int BonusRolls()
        {
            TurnManager tm = TurnManager.Instance;
            if (tm == null) return 0;
            int foes = 0;
            // Counts every enemy-faction unit in the list, whether or not it is still alive or in
            // play.
            foreach (Unit u in tm.Units)
            {
                if (u != null && u.Faction == Faction.Enemy) foes++;
            }
            // Integer division gives one bonus roll per full four enemies, so 3 enemies give none.
            return foes / 4;
        }
    }
}
