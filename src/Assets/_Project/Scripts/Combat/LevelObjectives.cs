/*
 * Decides whether a battle is won, lost or still going from a level's objective list and the
 * current units, and builds one display row per objective. The constructor collects the names of
 * units that must not die. Those names are then left out wherever the code asks whether the player
 * still has fighters or has reached a zone. Evaluate checks loss conditions before any win
 * condition, and Status reuses the same checks so the display matches the verdict.
 */
using System.Collections.Generic;
using System.Linq;
using Phalanx.Data;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Combat
{
    public class LevelObjectives
    {
        private readonly LevelObjective[] _objs;
        /// <summary>
        /// Names from LoseIfUnitDies objectives; units with these names count as protected, not as
        /// fighters.
        /// </summary>
        private readonly HashSet<string> _vips = new HashSet<string>();

        public LevelObjectives(LevelObjective[] objectives)
        {
            // A null array is treated as having no objectives, so the default rule of defeating
            // every enemy applies.
            _objs = objectives ?? System.Array.Empty<LevelObjective>();
            foreach (LevelObjective o in _objs)
            {
                if (o != null && o.Kind == ObjectiveKind.LoseIfUnitDies && !string.IsNullOrEmpty(o.UnitName)) _vips.Add(o.UnitName);
            }
        }

        public bool HasAny
        {
            get
            {
                return _objs.Length != 0;
            }
        }

        public BattleResult Evaluate(IReadOnlyList<Unit> units, int turnNumber)
        {
            foreach (LevelObjective o in _objs)
            {
                // Loss checks run first, so a fallen VIP gives Defeat even on a turn when every
                // win condition is also met.
                if (o != null && o.Kind == ObjectiveKind.LoseIfUnitDies && VipFallen(units, o.UnitName)) return BattleResult.Defeat;
            }
            // Also Defeat when the only player units left in play are VIPs, since those are
            // excluded here.
            if (!AnyCombatant(units)) return BattleResult.Defeat;

            if (!_objs.Any((o) => o != null && IsWin(o.Kind)))
                return AllEnemiesDown(units) ? BattleResult.Victory : BattleResult.Ongoing;

            // Win objectives are combined with AND: a single unmet objective keeps the battle
            // Ongoing.
            foreach (LevelObjective o in _objs)
            {
                if (o != null && IsWin(o.Kind) && !WinMet(o, units, turnNumber)) return BattleResult.Ongoing;
            }
            return BattleResult.Victory;
        }

        public IEnumerable<(string text, bool done, bool failed)> Status(IReadOnlyList<Unit> units, int turnNumber)
        {
            if (!HasAny)
            {
                yield return ("Defeat all enemies", AllEnemiesDown(units), false);
                yield break;
            }
            foreach (LevelObjective o in _objs)
            {
                if (o == null) continue;
                // A protect objective is never marked done, and a win objective is never marked
                // failed.
                bool done = o.Kind != ObjectiveKind.LoseIfUnitDies && WinMet(o, units, turnNumber);
                bool failed = o.Kind == ObjectiveKind.LoseIfUnitDies && VipFallen(units, o.UnitName);
                yield return (Text(o), done, failed);
            }
        }

        private bool AnyCombatant(IReadOnlyList<Unit> units)
        {
            return units.Any((u) => u != null && u.Faction == Faction.Player && u.InPlay && !_vips.Contains(u.UnitName));
        }

        private bool WinMet(LevelObjective o, IReadOnlyList<Unit> units, int turnNumber)
        {
            switch (o.Kind)
            {
                case ObjectiveKind.WinRoutAll:
                    return AllEnemiesDown(units);
                case ObjectiveKind.WinSurviveTurns:
                    // Met on the turn equal to TurnCount, e.g. TurnCount 5 becomes met once
                    // turnNumber reaches 5.
                    return turnNumber >= o.TurnCount;
                case ObjectiveKind.WinReachZone:
                    // One non-VIP player unit in play on any listed tile is enough; a missing or
                    // empty tile list is never met.
                    return o.ReachTiles != null && o.ReachTiles.Length != 0
                        && units.Any((u) => u != null && u.Faction == Faction.Player && u.InPlay
                            && !_vips.Contains(u.UnitName) && o.ReachTiles.Contains(u.GridCoord));
            }
            return false;
        }

        private static bool IsWin(ObjectiveKind k)
        {
            return k == ObjectiveKind.WinRoutAll || k == ObjectiveKind.WinReachZone || k == ObjectiveKind.WinSurviveTurns;
        }

        private static bool AllEnemiesDown(IReadOnlyList<Unit> units)
        {
            return !units.Any((u) => u != null && u.Faction == Faction.Enemy && u.InPlay);
        }

        private static bool VipFallen(IReadOnlyList<Unit> units, string name)
        {
            // Only the first unit with that name is checked; a name with no matching unit counts
            // as not fallen.
            Unit u = units.FirstOrDefault((x) => x != null && x.UnitName == name);
            return u != null && !u.IsAlive;
        }

        private static string Text(LevelObjective o)
        {
            // A Description set on the objective overrides the generated wording.
            if (!string.IsNullOrEmpty(o.Description)) return o.Description;
            switch (o.Kind)
            {
                case ObjectiveKind.WinRoutAll:
                    return "Defeat all enemies";
                case ObjectiveKind.WinReachZone:
                    return "Reach the objective";
                case ObjectiveKind.WinSurviveTurns:
                    return $"Survive {o.TurnCount} turns";
                case ObjectiveKind.LoseIfUnitDies:
                    return $"Protect {(string.IsNullOrEmpty(o.UnitName) ? "the VIP" : o.UnitName)}";
            }
            return "";
        }
    }
}
