using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Phalanx.Core;
using Phalanx.Data;

namespace Phalanx.Party
{
    /// <summary>
    /// Local JSON savegames in persistentDataPath/saves/slot_&lt;id&gt;.json — MULTIPLE slots, each record
    /// stamped with storyIndex + elapsed play-time for the Load Game card. The roster persists by each
    /// member's template key (GameContent.TemplateKey) together with its loadout and progression.
    /// </summary>
    public static class SaveSystem
    {
        /// <summary>Card-shaped slot data (save/load screens). Missing fields default to "—" fallbacks and a
        /// zero time/index.</summary>
        public class SaveMeta
        {
            public int PartySize;           // member count
            public string MainCharacter = "—"; // lead member's name
            public string LocationName = "—";  // current node's place name
            public int StoryIndex;          // 0-based beat of the atlas story path
            public string StoryTitle = "";  // title of that beat
            public long SecondsPlayed;      // play time at save
            public string SavedUtc = "";    // ISO timestamp, newest slot sorts first — "Last updated"
        }

        // One roster member, serialized BY TEMPLATE ID (not nested asset).
        class MemberSave
        {
            public string TemplateId;           // template key (GameContent.TemplateKey)
            public LoadoutData Loadout;
            public ProgressionData Progression; // this member's long-term growth (levels / affinity / spells)
        }
        // One inventory stack.
        class InvEntry { public string Id; public int Count; }
        class SaveData
        {
            public int Version = 2;             // save format version
            public SaveMeta Meta = new SaveMeta();
            public RunData Run = new RunData(); // world position + play-time + cleared levels (RunState)
            public int Siphon;
            public List<string> Revealed = new List<string>(); // the shared catalog
            public List<InvEntry> Inventory = new List<InvEntry>(); // consumable items (id + count)
            public List<MemberSave> Members = new List<MemberSave>();
        }

        static string Dir => Path.Combine(Application.persistentDataPath, "saves");
        static string PathFor(string id) => Path.Combine(Dir, "slot_" + id + ".json");

        /// <summary>Which slot "Save Game" overwrites in place / the last one loaded — null until a load or a
        /// fresh save.</summary>
        public static string ActiveSlotId { get; private set; }
        public static void ClearActive() => ActiveSlotId = null;

        /// <summary>A new slot id: 8 random hex characters.</summary>
        public static string NewSlotId() => Guid.NewGuid().ToString("N").Substring(0, 8);

        public static bool HasAnySave => Directory.Exists(Dir) && Directory.EnumerateFiles(Dir, "slot_*.json").Any();

        public readonly struct SlotInfo
        {
            public readonly string Id;
            public readonly SaveMeta Meta;
            public SlotInfo(string id, SaveMeta meta) { Id = id; Meta = meta; }
        }

        /// <summary>All slots, newest-saved first (ordinal compare on the ISO timestamp).</summary>
        public static IReadOnlyList<SlotInfo> ListSlots()
        {
            var list = new List<SlotInfo>();
            if (!Directory.Exists(Dir)) return list;
            foreach (var path in Directory.EnumerateFiles(Dir, "slot_*.json"))
            {
                SaveData d = null;
                try { d = JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(path)); }
                catch (Exception e) { Debug.LogWarning($"[SaveSystem] couldn't read {path}: {e.Message}"); }
                if (d == null) continue;
                string id = Path.GetFileNameWithoutExtension(path).Replace("slot_", "");
                list.Add(new SlotInfo(id, d.Meta ?? new SaveMeta()));
            }
            return list.OrderByDescending(s => s.Meta.SavedUtc, StringComparer.Ordinal).ToList();
        }

        public static void Save(PartyState party, string id)
        {
            if (party == null || string.IsNullOrEmpty(id)) return;
            Directory.CreateDirectory(Dir);
            var run = RunState.Snapshot();
            var data = new SaveData
            {
                Run = run,
                Siphon = party.Siphon,
                Revealed = party.RevealedCatalog.ToList(),
                Inventory = party.Inventory.Select(kv => new InvEntry { Id = kv.Key, Count = kv.Value }).ToList(),
                Meta = BuildMeta(party, run),
            };
            foreach (var m in party.Members)
                if (m != null && m.Template != null)
                    data.Members.Add(new MemberSave
                    {
                        TemplateId = GameContent.TemplateKey(m.Template),
                        Loadout = m.Loadout,
                        Progression = m.Progression,
                    });
            File.WriteAllText(PathFor(id), JsonConvert.SerializeObject(data, Formatting.Indented));
            ActiveSlotId = id; // subsequent Save-in-place targets this slot
            Debug.Log($"[SaveSystem] Saved slot {id} ({data.Members.Count} members) → {PathFor(id)}");
        }

        static SaveMeta BuildMeta(PartyState party, RunData run)
        {
            return new SaveMeta
            {
                MainCharacter = party.Members.Count > 0 ? party.Members[0].Name : "—",
                PartySize = party.Members.Count,
                LocationName = string.IsNullOrEmpty(run.CurrentNodeName) ? "—" : run.CurrentNodeName,
                StoryIndex = run.StoryIndex,
                StoryTitle = run.StoryTitle ?? "",
                SecondsPlayed = run.SecondsPlayed,
                SavedUtc = DateTime.UtcNow.ToString("o"),
            };
        }

        /// <summary>Autosave: overwrites the active slot, or starts a new one if none is active.</summary>
        public static void AutoSave(PartyState party)
        {
            if (party == null) return;
            if (!GameSettings.Autosave)
            {
                Debug.Log("[SaveSystem] AutoSave skipped — disabled in Settings.");
                return;
            }
            Save(party, string.IsNullOrEmpty(ActiveSlotId) ? NewSlotId() : ActiveSlotId);
        }

        /// <summary>Load a slot into the given party (clearing it first). Each member's Template is resolved
        /// by id through GameContent. Returns false if the slot is missing or unreadable.</summary>
        public static bool Load(PartyState party, string id)
        {
            if (party == null || string.IsNullOrEmpty(id) || !File.Exists(PathFor(id))) return false;

            SaveData data;
            try { data = JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(PathFor(id))); }
            catch (Exception e) { Debug.LogError($"[SaveSystem] load slot {id} failed: {e.Message}"); return false; }
            if (data == null) return false;

            // Resolve roster template ids against the live game content (unknown ids are skipped).
            var gc = GameContent.Instance;
            var roster = new List<Party.PartyMember>();
            foreach (var sm in data.Members)
            {
                var tmpl = gc != null ? gc.Template(sm.TemplateId) : null;
                if (tmpl == null) { Debug.LogWarning($"[SaveSystem] template '{sm.TemplateId}' not in GameContent — skipped."); continue; }
                roster.Add(new Party.PartyMember(tmpl) { Loadout = sm.Loadout ?? new LoadoutData(), Progression = sm.Progression ?? new ProgressionData() });
            }
            var inv = data.Inventory != null ? data.Inventory.Where(e => e != null).Select(e => new System.Collections.Generic.KeyValuePair<string, int>(e.Id, e.Count)) : null;
            party.LoadFromSave(roster, data.Siphon, data.Revealed, inv);
            RunState.Restore(data.Run);
            ActiveSlotId = id;
            Debug.Log($"[SaveSystem] Loaded slot {id} ({roster.Count} members).");
            return true;
        }

        /// <summary>Delete a slot's file (the Load popup's delete X).</summary>
        public static void Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            string path = PathFor(id);
            if (File.Exists(path)) File.Delete(path);
            if (ActiveSlotId == id) ActiveSlotId = null; // don't keep overwriting a removed slot
        }

        /// <summary>Wipe every save slot and reset the runtime run state, since with no slot loaded there's
        /// nothing to continue. Returns how many slot files were removed.</summary>
        public static int ClearAll()
        {
            int n = 0;
            if (Directory.Exists(Dir))
                foreach (var f in Directory.EnumerateFiles(Dir, "slot_*.json")) { File.Delete(f); n++; }
            ActiveSlotId = null;
            RunState.Reset();   // a fresh world for the next pick
            return n;
        }
    }
}
