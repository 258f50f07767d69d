using System;
using System.Collections.Generic;
using UnityEngine;
using Phalanx.Data;
using Phalanx.Units;

namespace Phalanx.Party
{
    /// <summary>A member's chosen kit: ability ids per slot kind, the movement option and the equipment.</summary>
    [Serializable]
    public class LoadoutData
    {
        public string Movement;
        public bool PassivesChosen;
        public bool EquipmentChosen;

        /// <summary>True while no active ability has been chosen.</summary>
        public bool IsEmpty => Actives == null || Actives.Count == 0;

        public List<string> Actives = new List<string>();
        public List<string> Reactions = new List<string>();
        public List<string> Passives = new List<string>();
        public List<string> Equipment = new List<string>();
    }

    /// <summary>One squad member: a template plus the player's current loadout for them.</summary>
    [Serializable]
    public class PartyMember
    {
        public UnitTemplateSO Template;
        public LoadoutData Loadout = new LoadoutData();
        /// <summary>This member's long-term growth — per-class levels/XP, elemental affinity, and the spells learned by study.</summary>
        public ProgressionData Progression = new ProgressionData();

        public PartyMember() { }
        public PartyMember(UnitTemplateSO template) { Template = template; }

        public string Name => Template != null && !string.IsNullOrEmpty(Template.UnitName) ? Template.UnitName : "Unit";
    }

    /// <summary>
    /// The player's roster and loadouts, persisted across scenes. Lives as a singleton GameObject that
    /// survives scene loads.
    ///
    /// Resource kept here (not on each unit) so pickups, encounter rewards, and shop purchases all touch
    /// one place.
    /// </summary>
    public class PartyState : MonoBehaviour
    {
        public static PartyState Instance { get; private set; }

        [SerializeField] private UnitTemplateSO[] _startingParty;   // seed roster for a fresh party.

        // Encounter rewards and pickups accrue here.
        public int Siphon = 0;

        // The shared Ability & Equipment Catalog — everything the party has EVER found / seen / learned of,
        // so the catalog reads back-to-back bought, looted and enemy-used stock (empty slots = things not yet
        // encountered). Data-driven and grows over a run. Lives on PartyState so it persists with the party.
        private readonly HashSet<string> _revealed = new HashSet<string>();

        // Consumable item inventory — id → count. Fed from shops, scavenger loot, and enemy drops; spent in
        // battle via the Inventory channel. Starts empty (like the catalog).
        private readonly Dictionary<string, int> _inventory = new Dictionary<string, int>();

        public IReadOnlyList<PartyMember> Members => _members;
        private readonly List<PartyMember> _members = new List<PartyMember>();
        public IReadOnlyCollection<string> RevealedCatalog => _revealed;

        public void AddSiphon(int amount) { if (amount > 0) Siphon += amount; }

        public bool SpendSiphon(int amount)
        {
            if (amount <= 0 || Siphon < amount) return false;
            Siphon -= amount;
            return true;
        }

        /// <summary>Mark an ability/equipment as encountered — adds it to the shared catalog (idempotent).</summary>
        public void Reveal(string abilityId) { if (!string.IsNullOrEmpty(abilityId)) _revealed.Add(abilityId); }
        public bool IsRevealed(string abilityId) => abilityId != null && _revealed.Contains(abilityId);

        // ----- Items -----

        /// <summary>The consumable inventory (id → count). Read-only view.</summary>
        public IReadOnlyDictionary<string, int> Inventory => _inventory;

        /// <summary>Add count of an item (shop buys, scavenger trophies, drops). Ignores null/zero.</summary>
        public void AddItem(string itemId, int count = 1)
        {
            if (string.IsNullOrEmpty(itemId) || count <= 0) return;
            _inventory[itemId] = (_inventory.TryGetValue(itemId, out var c) ? c : 0) + count;
        }

        /// <summary>How many of an item the party currently has.</summary>
        public int ItemCount(string itemId) => !string.IsNullOrEmpty(itemId) && _inventory.TryGetValue(itemId, out var c) ? c : 0;

        /// <summary>Spend count of an item. Returns false (spent nothing) if there are not enough.</summary>
        public bool RemoveItem(string itemId, int count = 1)
        {
            if (string.IsNullOrEmpty(itemId) || count <= 0) return false;
            if (!_inventory.TryGetValue(itemId, out var c) || c < count) return false;
            if (c == count) _inventory.Remove(itemId); else _inventory[itemId] = c - count;
            return true;
        }

        /// <summary>The one accessor scenes should use. Returns the existing PartyState, or lazily
        /// creates one on a fresh GameObject. Optionally seeds it with starter templates if the new
        /// PartyState happens to end up empty (e.g. if you boot a scene that doesn't carry PartyState).</summary>
        public static PartyState EnsureExists(IEnumerable<UnitTemplateSO> seedIfEmpty = null)
        {
            if (Instance != null) return Instance;

            var go = new GameObject("_PartyState (auto)");
            var ps = go.AddComponent<PartyState>();
            if (ps._members.Count == 0 && seedIfEmpty != null)
                foreach (var t in seedIfEmpty)
                    if (t != null) ps._members.Add(new PartyMember(t));
            return ps;
        }

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            if (_members.Count == 0) SeedStartingParty();
        }

        private void SeedStartingParty()
        {
            if (_startingParty == null) return;
            foreach (var t in _startingParty)
                if (t != null) _members.Add(new PartyMember(t));
        }

        // ----- Save / load (driven by SaveSystem) -----

        /// <summary>Reset state for a brand-new save (roster reseeds from the starting party, resources zero).</summary>
        public void NewGame()
        {
            _members.Clear();
            SeedStartingParty();
            Siphon = 0;
            _revealed.Clear();
            _inventory.Clear();
            RunState.Reset();
            SaveSystem.ClearActive();
        }

        /// <summary>Restore saved roster + resources. The caller resolves each member's Template by id.</summary>
        public void LoadFromSave(IEnumerable<PartyMember> members, int siphon, IEnumerable<string> revealed, IEnumerable<KeyValuePair<string, int>> inventory = null)
        {
            _members.Clear();
            if (members != null)
                foreach (var m in members)
                    if (m != null) _members.Add(m);
            Siphon = siphon;
            _revealed.Clear();
            if (revealed != null) foreach (var r in revealed) Reveal(r);
            _inventory.Clear();
            if (inventory != null) foreach (var kv in inventory) AddItem(kv.Key, kv.Value);
        }
    }
}
