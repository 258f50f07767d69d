using System;
using System.Collections.Generic;

namespace Phalanx.Party
{
    /// <summary>Serializable run progress: position, beat, play time, cleared levels and played dialogue.</summary>
    [Serializable]
    public class RunData
    {
        public int StoryIndex;
        public long SecondsPlayed;
        public string CurrentNodeId = "";
        public string CurrentNodeName = "";
        public List<string> ClearedLevels = new List<string>();
        public List<string> FiredDialogue = new List<string>();
        public string StoryTitle = "";
    }

    /// <summary>
    /// The player's POSITION on the atlas story path + how far they've walked it. Static, persisted in the
    /// save.
    ///
    /// The story path is a beat chain: StoryIndex 0 → 1 → 2 …. ClearedLevels records which placed levels
    /// have been won (template keys); CurrentNodeId is where the player is (level / town); SecondsPlayed
    /// accrues the play time. Siphon lives on PartyState.
    /// </summary>
    public static class RunState
    {
        /// <summary>Atlas node the player is currently at (template key). Empty = not set.</summary>
        public static string CurrentNodeId => _cur.CurrentNodeId;

        /// <summary>Human-readable place name of the current location (a level's display name, or a town
        /// like "Home"). Shown in the save card. Empty = not set.</summary>
        public static string CurrentNodeName => _cur.CurrentNodeName;

        /// <summary>Which beat of the story path the player is on (0-based; 0 = the story start).</summary>
        public static int StoryIndex => _cur.StoryIndex;

        /// <summary>Title of the current beat (kept for save-card display / continue previews).</summary>
        public static string StoryTitle => _cur.StoryTitle;
        public static long SecondsPlayed => _cur.SecondsPlayed;

        // Levels won this run (template keys).
        static readonly HashSet<string> _cleared = new HashSet<string>();
        // Dialogue ids whose content has already played this run — keyed by the script content, never by
        // the atlas node it was bound at. Cleared by Reset.
        static readonly HashSet<string> _firedDialogue = new HashSet<string>();

        public static bool IsCleared(string levelId) => !string.IsNullOrEmpty(levelId) && _cleared.Contains(levelId);
        public static void MarkCleared(string levelId) { if (!string.IsNullOrEmpty(levelId)) _cleared.Add(levelId); }
        public static bool IsDialogueFired(string id) => !string.IsNullOrEmpty(id) && _firedDialogue.Contains(id);
        public static void MarkDialogueFired(string id) { if (!string.IsNullOrEmpty(id)) _firedDialogue.Add(id); }

        // Atlas position — id and (optionally) its place name move together so the two can never disagree.
        public static void SetCurrentNode(string id, string name = null) { _cur.CurrentNodeId = id ?? ""; if (name != null) _cur.CurrentNodeName = name; }

        /// <summary>Record the current beat — index 0-based and its title — for the save card's "Beat N" readout.</summary>
        public static void RecordBeat(int index, string title) { _cur.StoryIndex = index; _cur.StoryTitle = title ?? ""; }

        /// <summary>Accrue play time.</summary>
        public static void AddSeconds(long s) { if (s > 0) _cur.SecondsPlayed += s; }

        /// <summary>Blank run state for a brand-new save (beat 0, not placed, no time elapsed).</summary>
        public static void Reset() { _cur = new RunData(); _cleared.Clear(); _firedDialogue.Clear(); }
        public static RunData Snapshot() => new RunData
        {
            CurrentNodeId = _cur.CurrentNodeId, CurrentNodeName = _cur.CurrentNodeName,
            ClearedLevels = new List<string>(_cleared), FiredDialogue = new List<string>(_firedDialogue),
            StoryIndex = _cur.StoryIndex, StoryTitle = _cur.StoryTitle, SecondsPlayed = _cur.SecondsPlayed,
        };
        public static void Restore(RunData data)
        {
            if (data == null) data = new RunData();
            _cur = new RunData { CurrentNodeId = data.CurrentNodeId ?? "", CurrentNodeName = data.CurrentNodeName ?? "", StoryIndex = data.StoryIndex, StoryTitle = data.StoryTitle ?? "", SecondsPlayed = data.SecondsPlayed };
            _cleared.Clear(); if (data.ClearedLevels != null) foreach (var id in data.ClearedLevels) { if (!string.IsNullOrEmpty(id)) _cleared.Add(id); }
            _firedDialogue.Clear(); if (data.FiredDialogue != null) foreach (var id in data.FiredDialogue) { if (!string.IsNullOrEmpty(id)) _firedDialogue.Add(id); }
        }

        static RunData _cur = new RunData();
    }
}
