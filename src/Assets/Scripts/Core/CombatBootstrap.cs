using System.Collections.Generic;
using System.Linq;
using Phalanx.Combat;
using Phalanx.Cameras;
using Phalanx.Core;
using Phalanx.Core.States;
using Phalanx.Data;
using Phalanx.Grid;
using Phalanx.Grid.Events;
using Phalanx.Party;
using Phalanx.UI;
using Phalanx.Units;
using UnityEngine;

/// <summary>
/// Wires up the combat scene. Subscribes to the GridBuiltEvent, reads the
/// level via LevelDataSO, and spawns units with their full race + class
/// composition (including race abilities).
///
/// The level comes from SceneLoader.PendingLevel, falling back to the
/// inspector field for direct Combat-scene play.
/// </summary>
public class CombatBootstrap : MonoBehaviour
{
    [SerializeField] private LevelDataSO _level;

    /// <summary>Attack granted to a unit that ends up with no equipped
    /// active abilities.</summary>
    [SerializeField] private AbilityData _fallbackAttack;

    /// <summary>
    /// Subscriptions are made here and undone in OnDisable so that a disabled bootstrap stops
    /// reacting to grid, turn and battle events.
    /// </summary>
    private void OnEnable()
    {
        EventBus.Subscribe<GridBuiltEvent>(OnGridBuilt);
        EventBus.Subscribe<TurnStartedEvent>(OnTurnStarted);
        EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
    }

    private void OnDisable()
    {
        EventBus.Unsubscribe<GridBuiltEvent>(OnGridBuilt);
        EventBus.Unsubscribe<TurnStartedEvent>(OnTurnStarted);
        EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);
    }

    /// <summary>
    /// A level queued by SceneLoader wins; the inspector field is used only when nothing is
    /// pending. Start, OnGridBuilt and OnBattleEnded all resolve the level this way.
    /// </summary>
    private LevelDataSO ResolveLevel() => SceneLoader.Instance?.PendingLevel ?? _level;

    private void Start()
    {
        var gsm = GameStateManager.Instance;
        // Transition only when not already in combat, so an existing CombatState is not replaced.
        if (gsm != null && !(gsm.Current is CombatState))
            gsm.Transition(new CombatState());

        // Load the grid — GridBuiltEvent fires, then OnGridBuilt spawns units.
        LevelGridLoader.Load(ResolveLevel());
    }

    /// <summary>
    /// Reached through LevelGridLoader.Load in Start, which fires GridBuiltEvent.
    /// </summary>
    private void OnGridBuilt(GridBuiltEvent evt)
    {
        // Fresh progression tracking for this battle.
        ProgressionTracker.Reset();
        var level = ResolveLevel();
        List<Unit> allUnits;
        Vector2Int focusCoord;

        if (level != null)
        {
            allUnits = new List<Unit>();

            // Player-faction spawns with a behavior are spawned as-is; those
            // without one are placement slots for party members from PartyState.
            var playerSpawns = level.Units
                .Where(u => u.Template != null
                            && u.Template.Faction == Faction.Player
                            && u.Template.Behavior != null).ToList();
            // Kept as an ordered list: its coordinates are the fallback positions for party
            // members, indexed by party order.
            var rolePlaced = level.Units
                .Where(u => u.Template != null
                            && u.Template.Faction == Faction.Player
                            && u.Template.Behavior == null).ToList();

            // Random encounter: a revisit of a cleared level rolls its
            // mob pool over the level's free tiles instead of the static
            // enemies. First visits keep the designed set.
            var table = level.RandomEncounters;
            // Random mobs replace the designed enemies only when the roster is non-empty and the
            // level was marked cleared by an earlier victory.
            if (table != null && table.Roster is { Length: > 0 }
                              && MapProgress.IsCleared(level.LevelName))
            {
                var mobs = EncounterRoller.Roll(table);
                var tiles = EncounterRoller.PlacementTiles(level, GridSystem.Instance, mobs.Count);
                // Mobs beyond the available tiles are dropped. For example, 5 mobs and 3 tiles
                // spawn 3 foes.
                int n = Mathf.Min(mobs.Count, tiles.Count);
                for (int i = 0; i < n; i++) allUnits.Add(SpawnFromTemplate(mobs[i], tiles[i]));
                Debug.Log($"[CombatBootstrap] Random encounter on cleared '{level.LevelName}' — {n} foes.");
            }
            else
            {
                foreach (var spawn in level.Units)
                    if (spawn.Template != null && spawn.Template.Faction != Faction.Player)
                        allUnits.Add(SpawnFromTemplate(spawn.Template, spawn.Coord));
                // Player-faction slots without a behavior are filled by
                // PartyState members below, so only the scripted ones spawn here.
                foreach (var spawn in playerSpawns)
                    allUnits.Add(SpawnFromTemplate(spawn.Template, spawn.Coord));
            }

            // Spawn players from the persistent party; the level's placement
            // slots supply the templates if the party has to be created.
            var party = PartyState.EnsureExists(
                rolePlaced.Select(s => s.Template));
            if (party.Members.Count == 0)
                Debug.LogWarning("[CombatBootstrap] PartyState has no members and the level lists no players — no player units spawned.");

            // Consume the formation (one-shot) and look up each member's placement.
            var placed = PendingDeployment.HasAny ? PendingDeployment.Placements : null;
            // Indexes rolePlaced by party position. It advances for every member, including
            // skipped ones, so slot N always belongs to the Nth member.
            int fallback = 0;
            foreach (var member in party.Members)
            {
                if (member?.Template == null) { fallback++; continue; }
                Vector2Int coord;
                Facing? facing = null;
                // Null when no formation is pending, which sends every member to the fallback
                // coordinates.
                var pick = placed?.FirstOrDefault(p => p.Member == member);
                // The Member check tells a real match apart from the default entry that
                // FirstOrDefault yields when nothing matches.
                if (pick.HasValue && pick.Value.Member == member) { coord = pick.Value.Coord; facing = pick.Value.Facing; }
                else coord = fallback < rolePlaced.Count
                    ? rolePlaced[fallback].Coord
                    : new Vector2Int(1 + fallback, 1);
                allUnits.Add(SpawnMember(member, coord, facing));
                fallback++;
            }

            // Cleared even when no placement was used, so a formation never carries over into the
            // next battle.
            PendingDeployment.Clear();
            // Centre of the level grid. For example, 10 x 8 gives (5, 4).
            focusCoord = new Vector2Int(level.GridWidth / 2, level.GridDepth / 2);
        }
        else
        {
            Debug.LogWarning("[CombatBootstrap] No LevelData assigned — using hardcoded fallback units.");
            allUnits   = SpawnFallbackUnits();
            focusCoord = new Vector2Int(evt.Width / 2, evt.Depth / 2);
        }

        // Start battle — this sorts turn order and fires BattleStartedEvent.
        var focusPos = GridSystem.Instance.GridToWorld(focusCoord, 0);

        TurnManager.Instance.StartBattle(allUnits);
        TurnManager.Instance.SetObjectives(
            new LevelObjectives(level != null ? level.Objectives : null));

        // Snap the camera to the first living player unit, else the grid centre.
        Unit lead = allUnits.Find(u => u != null && u.Faction == Faction.Player && u.IsAlive);
        if (CameraRig.Instance != null)
            CameraRig.Instance.FocusOn(lead != null ? lead.transform.position : focusPos, instant: true);
    }

    /// <summary>
    /// Equips an ability into the active loadout. Called only on the
    /// fallback/default path; an explicit <see cref="LoadoutLayer"/> (saved
    /// party, overworld pick) is honoured instead.
    /// </summary>
    private static void EquipInto(LoadoutLayer loadout, AbilityData ability)
    {
        loadout.EquipActive(SpellbookLayer.KeyOf(ability));
    }

    /// <summary>Spawn a unit from its template alone (enemies, legacy fallback) —
    /// job levels are unknown here, so no class abilities are granted.</summary>
    private Unit SpawnFromTemplate(UnitTemplateSO template, Vector2Int coord)
        => SpawnMember(new PartyMember(template), coord);

    /// <summary>Spawn one roster <see cref="PartyMember"/> on the battlefield,
    /// granting class and job-level abilities.
    /// <paramref name="facing"/> restores the player's placed heading;
    /// null keeps the default for scripted spawns.</summary>
    private Unit SpawnMember(PartyMember member, Vector2Int coord, Facing? facing = null)
    {
        var template = member.Template;
        // A missing job or race is handled below with null checks, so either may be absent.
        var job = UnitBuilder.EffectiveJob(member);
        var race = UnitBuilder.EffectiveRace(member);
        var grownStats = UnitBuilder.ClassGrowth(member, out int grownHP, out int grownStamina, out int grownSpeed);

        GameObject go;
        if (template.Prefab != null)
        {
            // Renamed so the object carries the unit name rather than the instantiated clone's
            // name.
            go = Object.Instantiate(template.Prefab);
            go.name = template.UnitName;
        }
        else
        {
            go = new GameObject(template.UnitName);
            go.AddComponent<UnitAnimator>();
        }

        // Reuses a Unit already on the prefab; otherwise one is added.
        var unit = go.GetComponent<Unit>() ?? go.AddComponent<Unit>();

        // Build effective stats: template base + race stat modifiers + job stat
        // modifiers + equipment + class growth.
        var equipment = UnitBuilder.EffectiveEquipment(member);
        int hpMod = 0, staminaMod = 0, speedMod = 0;
        var equipStats = new Phalanx.Units.StatBlock();
        Phalanx.Units.ElementFlags equipRes = Phalanx.Units.ElementFlags.None, equipWeak = Phalanx.Units.ElementFlags.None,
            equipAbs = Phalanx.Units.ElementFlags.None, equipImm = Phalanx.Units.ElementFlags.None;
        foreach (var it in equipment)
        {
            if (it == null) continue;
            hpMod += it.HPModifier;
            staminaMod += it.StaminaModifier;
            speedMod += it.SpeedModifier;
            equipStats += it.StatModifiers;        // additively with stats/race
            equipRes |= it.Resistances; equipWeak |= it.Weaknesses;
            equipAbs |= it.Absorptions; equipImm |= it.Immunities;
        }

        // Every source is summed. For example, base 30, race +5, job -2, gear +4 and growth +3
        // give 40.
        int hp = template.BaseHP + (race?.HPModifier ?? 0) + (job?.HPModifier ?? 0) + hpMod + grownHP;
        int stamina = template.BaseStamina + (race?.StaminaModifier ?? 0) + (job?.StaminaModifier ?? 0) + staminaMod + grownStamina;
        int speed = template.BaseSpeed + (race?.SpeedModifier ?? 0) + (job?.SpeedModifier ?? 0) + speedMod + grownSpeed;

        var modifiedStats = template.BaseStats
                            + (race?.StatModifiers ?? default(Phalanx.Units.StatBlock))
                            + (job?.StatModifiers ?? default(Phalanx.Units.StatBlock))
                            + equipStats + grownStats;

        // Difficulty scales only enemy HP, after all modifiers. For example, 40 x 1.5 rounds to
        // 60.
        if (template.Faction == Phalanx.Units.Faction.Enemy)
            hp = Mathf.RoundToInt(hp * Phalanx.Core.GameSettings.Difficulty);

        // Clamps keep speed, HP and footprint at least 1 and stamina at least 0, whatever the
        // modifiers add up to.
        unit.Initialize(template.UnitName, template.Faction, coord,
            Mathf.Max(1, speed), Mathf.Max(1, hp), Mathf.Max(0, stamina), modifiedStats, Mathf.Max(1, template.FootprintSize), template.ModelScale);
        unit.AttackSfxId = template.AttackSfxId;
        unit.GuardSfxId = template.GuardSfxId;

        // Set before the equip loop, so the flag is already in place when each item is equipped.
        if (UnitBuilder.GrantsDualWield(member))
            unit.State.Equipment.CanDualWield = true;
        foreach (var it in equipment)
            if (it != null) unit.State.Equipment.Equip(it);
        var movement = race?.Movement;
        // Each affinity set is the union of race, equipment and the race's movement mode.
        unit.State.Race.SetAffinities(
            (race?.Resistances ?? Phalanx.Units.ElementFlags.None) | equipRes | (movement != null ? movement.Resistances : Phalanx.Units.ElementFlags.None),
            (race?.Weaknesses ?? Phalanx.Units.ElementFlags.None) | equipWeak | (movement != null ? movement.Weaknesses : Phalanx.Units.ElementFlags.None),
            (race?.Absorptions ?? Phalanx.Units.ElementFlags.None) | equipAbs | (movement != null ? movement.Absorptions : Phalanx.Units.ElementFlags.None),
            (race?.Immunities ?? Phalanx.Units.ElementFlags.None) | equipImm | (movement != null ? movement.Immunities : Phalanx.Units.ElementFlags.None));
        unit.State.Race.SetInvertsHealing(race?.InvertsHealing == true);
        // With no race, the unit gets the name "Undefined" and a jump height of 2.
        unit.State.Race.SetMovement(race?.RaceName ?? "Undefined",
                                    movement,
                                    race?.JumpHeight ?? 2);
        // Rebuild the hover now that the affinities are set.
        unit.RefreshHover();

        // ---- Grant abilities: race (innate) + class + template + gear + unlocked ----
        var spellbook = unit.State.Spellbook;
        var loadout = unit.State.Loadout;
        // An empty saved loadout counts as none, so the learn loops below auto-equip everything.
        bool hasLoadout = member.Loadout != null && !member.Loadout.IsEmpty;
        if (race != null)
            foreach (var ability in race.RaceAbilities)
                if (ability != null) { spellbook.Learn(ability, AbilitySource.Race); if (!hasLoadout) EquipInto(loadout, ability); } // race innates are automatic for everyone
        if (job != null)
        {
            unit.State.Job.SetJob(job.JobName, 4);
            // The job level is at least 1, and is 1 when there is no progression.
            int lvl = Mathf.Max(1, member.Progression?.LevelOf(GameContent.JobKey(job)) ?? 1);
            foreach (var ability in job.GrantedAtSpawn(lvl))
                if (ability != null) { spellbook.Learn(ability, AbilitySource.Class); if (!hasLoadout) EquipInto(loadout, ability); }
        }
        foreach (var ability in template.Abilities)
            if (ability != null) { spellbook.Learn(ability, AbilitySource.Learned); if (!hasLoadout) EquipInto(loadout, ability); }
        foreach (var it in equipment)
            if (it?.GrantedAbilities != null)
                foreach (var ability in it.GrantedAbilities)
                    if (ability != null) { spellbook.Learn(ability, AbilitySource.Learned); if (!hasLoadout) EquipInto(loadout, ability); }
        if (member.Progression != null)
            foreach (var key in member.Progression.LearnedSpells)
            {
                var def = GameContent.Instance != null ? GameContent.Instance.Ability(key) : null;
                if (def != null) { spellbook.Learn(def, AbilitySource.Learned); if (!hasLoadout) EquipInto(loadout, def); }
            }
        // Restore the player's chosen loadout from the save — actives and
        // reactions alike. Only keys the unit actually knows, so a stale key
        // never grants an uncastable row.
        //
        // An explicit loadout is authoritative: the learn loops above skip
        // auto-equipping for this unit.
        if (hasLoadout)
        {
            foreach (var key in member.Loadout.Actives)
                if (spellbook.Has(key)) loadout.EquipActive(key);
            foreach (var key in member.Loadout.Reactions)
                if (spellbook.Has(key)) loadout.EquipActive(key);
            // A movement mode is content, not a dictionary key — resolve it
            // through GameContent.
            if (!string.IsNullOrEmpty(member.Loadout.Movement))
            {
                // When the content registry has no match, the saved key is still kept through
                // SetMovement below.
                var mode = GameContent.Instance != null ? GameContent.Instance.Movement(member.Loadout.Movement) : null;
                // When the mode isn't a registered asset, fall back to the
                // race's own mode if its key matches.
                if (mode == null && movement != null && movement.Key == member.Loadout.Movement)
                    mode = movement;
                if (mode != null) loadout.SetEquippedMovement(mode);
                else loadout.SetMovement(member.Loadout.Movement);
            }
        }
        foreach (var it in equipment)
            if (it?.GrantedStatuses != null)
                foreach (var status in it.GrantedStatuses)
                    if (status != null)
                        unit.State.StatusEffects.AddEffect(new Phalanx.Units.DataStatusEffect(status, null, status.DefaultDuration));
        // Checked after the saved loadout is restored, so it also covers an explicit loadout whose
        // keys the unit no longer knows.
        if (_fallbackAttack != null && !unit.State.EquippedActives().Any())
        {
            // No equipped active at all: learn and equip the fallback attack.
            spellbook.Learn(_fallbackAttack, AbilitySource.Learned);
            loadout.EquipActive(SpellbookLayer.KeyOf(_fallbackAttack));
        }

        // Equip the member's passive skills.
        foreach (var p in UnitBuilder.EffectivePassives(member))
            unit.State.PassiveLoadout.Equip(p, unit);

        // Behavior is added after the unit is fully built.
        template.Behavior?.AddTo(go);

        unit.Portrait = template.Portrait;

        // Restore the placed heading.
        if (facing.HasValue) unit.SetFacing(facing.Value);

        // Pairs the spawned unit with its roster member for this battle's tracker, which
        // OnGridBuilt reset first.
        ProgressionTracker.Register(unit, member);
        return unit;
    }

    /// <summary>Hardcoded fallback when no LevelDataSO is assigned.</summary>
    private List<Unit> SpawnFallbackUnits()
    {
        var allies = new List<Unit>
        {
            SpawnUnit("Knight", Faction.Player, new Vector2Int(2, 2), speed: 8),
            SpawnUnit("Wizard", Faction.Player, new Vector2Int(3, 2), speed: 6),
        };
        var enemies = new List<Unit>
        {
            SpawnUnit("Goblin", Faction.Enemy, new Vector2Int(7, 7), speed: 10),
            SpawnUnit("Troll", Faction.Enemy, new Vector2Int(6, 7), speed: 4),
        };
        var all = new List<Unit>(allies);
        all.AddRange(enemies);
        return all;
    }

    private Unit SpawnUnit(string unitName, Faction faction, Vector2Int coord, int speed)
    {
        var go = new GameObject(unitName);
        go.AddComponent<UnitAnimator>();
        var unit = go.AddComponent<Unit>();
        // Fixed HP and stamina of 100, zero stats, footprint 1 and scale 1: these units bypass
        // templates entirely.
        unit.Initialize(unitName, faction, coord, speed, 100, 100, default(Phalanx.Units.StatBlock), 1, 1f);
        return unit;
    }

    private void OnTurnStarted(TurnStartedEvent evt)
    {
        Debug.Log($"[Combat] Turn {evt.TurnNumber}: {evt.Unit.UnitName} ({evt.Unit.Faction})");
    }

    private void OnBattleEnded(BattleEndedEvent evt)
    {
        Debug.Log($"[Combat] Battle ended — {evt.Result}");
        // Only a victory marks the level cleared and saves.
        if (evt.Result != BattleResult.Victory) return;

        var level = ResolveLevel();
        // Clearing feeds the random-encounter check on the next visit. Levels without a name are
        // never marked.
        if (level != null && !string.IsNullOrEmpty(level.LevelName))
            MapProgress.MarkCleared(level.LevelName);

        var party = PartyState.Instance;
        if (party != null)
        {
            SaveSystem.AutoSave(party);
            return;
        }
        Debug.LogWarning("[Combat] No PartyState in the scene — progression was earned " +
                         "into THROWAWAY units and will NOT persist. Add a PartyState " +
                         "to the scene (or enter combat via Title/WorldMap) so test " +
                         "battles save.");
    }
}
