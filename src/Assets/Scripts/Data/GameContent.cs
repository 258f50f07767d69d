using System.Collections.Generic;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Data
{
    /// <summary>
    /// App-wide dictionary of every authored class / race / unit / ability / movement
    /// mode / passive. Persisted launch state (PartySave, SiphonState) stores STRING KEYS
    /// — class name / race name / unit name / PassiveSO name — and gets the live asset
    /// back via this registry. Single source of truth.
    ///
    /// KEYS (consistent with PartySave + SiphonState.MemberState):
    ///   JobDataSO     → JobName              (factory: "Squire" / "Knight" / "Mystic" / …)
    ///   RaceDataSO    → RaceName             ("Human" / "Goblin" / "Dragon" / …)
    ///   UnitTemplateSO→ UnitName             ("Afa" / "Noah" / …)
    ///   MovementModeSO→ Key                  ("grounded" / "flying" / …)
    ///   PassiveSO     → Key                  ("guardian" / "phalanx" / …)
    ///   AbilityData   → SpellbookLayer.KeyOf (asset name fallback)
    ///
    /// Authoring: one GameContent asset under Resources/, every authored asset dragged
    /// into its slot.
    /// </summary>
    public class GameContent : ScriptableObject
    {
        public AbilityData[] Abilities;

        public JobDataSO[] Jobs;

        public RaceDataSO[] Races;

        public UnitTemplateSO[] Templates;

        public MovementModeSO[] Movements;

        public PassiveSO[] Passives;

        public EquipmentItemSO[] Items;

        static GameContent _instance;

        /// <summary>Lazy singleton — loads from Resources/ on first access. Returns null if not authored (callers should defensive-fallback).</summary>
        public static GameContent Instance =>
            _instance != null ? _instance : (_instance = Resources.Load<GameContent>("GameContent"));

        Dictionary<string, AbilityData> _abilities;
        Dictionary<string, JobDataSO>   _jobs;
        Dictionary<string, RaceDataSO>  _races;
        Dictionary<string, UnitTemplateSO> _templates;
        Dictionary<string, MovementModeSO> _movements;
        Dictionary<string, PassiveSO>   _passives;
        Dictionary<string, EquipmentItemSO> _items;

        void EnsureIndex()
        {
            if (_abilities != null) return;
            _abilities = new Dictionary<string, AbilityData>();
            if (Abilities != null) foreach (var a in Abilities) if (a != null) _abilities[SpellbookLayer.KeyOf(a)] = a;
            _jobs      = new Dictionary<string, JobDataSO>();
            if (Jobs != null) foreach (var j in Jobs) if (j != null) _jobs[JobKey(j)] = j;
            _races     = new Dictionary<string, RaceDataSO>();
            if (Races != null) foreach (var r in Races) if (r != null) _races[RaceKey(r)] = r;
            _templates = new Dictionary<string, UnitTemplateSO>();
            if (Templates != null) foreach (var t in Templates) if (t != null) _templates[TemplateKey(t)] = t;
            _movements = new Dictionary<string, MovementModeSO>();
            if (Movements != null) foreach (var m in Movements) if (m != null) _movements[MovementKey(m)] = m;
            _passives  = new Dictionary<string, PassiveSO>();
            if (Passives != null) foreach (var p in Passives) if (p != null) _passives[PassiveKey(p)] = p;
            _items     = new Dictionary<string, EquipmentItemSO>();
            if (Items != null) foreach (var it in Items) if (it != null) _items[ItemKey(it)] = it;
        }

        /// <summary>Lookup by key (SpellbookLayer.KeyOf for abilities). Returns null on miss.</summary>
        public AbilityData   Ability  (string key) { EnsureIndex(); return key != null && _abilities.TryGetValue(key, out var a) ? a : null; }
        public JobDataSO     Job      (string key) { EnsureIndex(); return key != null && _jobs.TryGetValue(key,      out var j) ? j : null; }
        public RaceDataSO    Race     (string key) { EnsureIndex(); return key != null && _races.TryGetValue(key,     out var r) ? r : null; }
        public UnitTemplateSO Template(string key) { EnsureIndex(); return key != null && _templates.TryGetValue(key, out var t) ? t : null; }
        public MovementModeSO Movement(string key) { EnsureIndex(); return key != null && _movements.TryGetValue(key, out var m) ? m : null; }
        public PassiveSO     Passive  (string key) { EnsureIndex(); return key != null && _passives.TryGetValue(key,  out var p) ? p : null; }
        public EquipmentItemSO Item   (string key) { EnsureIndex(); return key != null && _items.TryGetValue(key,     out var it) ? it : null; }

        // === Key conventions (single source of truth for what saves persist) ===
        public static string JobKey(JobDataSO j)             => j == null ? null : (string.IsNullOrEmpty(j.JobName)   ? j.name : j.JobName);
        public static string RaceKey(RaceDataSO r)           => r == null ? null : (string.IsNullOrEmpty(r.RaceName)  ? r.name : r.RaceName);
        public static string TemplateKey(UnitTemplateSO t)   => t == null ? null : (string.IsNullOrEmpty(t.UnitName)  ? t.name : t.UnitName);
        public static string MovementKey(MovementModeSO m)   => m == null ? null : m.Key;
        public static string PassiveKey(PassiveSO p)         => p == null ? null : p.Key;
        public static string ItemKey(EquipmentItemSO it)     => it == null ? null : (string.IsNullOrEmpty(it.Id) ? it.name : it.Id);
    }
}
