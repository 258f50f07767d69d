using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Data
{
    /// <summary>
    /// The war's map: a branching node graph — combat levels and town
    /// interiors — the player navigates between. Built as DATA so a level
    /// editor can emit it.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/MapData")]
    public class MapDataSO : ScriptableObject
    {
        public Sprite Background;
        public Vector2 MapSize = new Vector2(2000, 1200);
        /// <summary>
        /// Find scans this list in order, skipping null entries. With duplicate Ids, the first
        /// match wins.
        /// </summary>
        public List<MapNodeData> Nodes = new List<MapNodeData>();
        /// <summary>Id of the starting node (the first battle).</summary>
        public string StartNodeId;

        /// <summary>Node by Id; null if not found.</summary>
        public MapNodeData Find(string id) => string.IsNullOrEmpty(id) ? null : Nodes.Find(n => n != null && n.Id == id);
    }

    [System.Serializable]
    public class MapNodeData
    {
        // Stable string key.
        public string Id;
        // Player-facing label; empty → level name / node id.
        public string DisplayName;
        public WorldNodeKind Kind;
        public Vector2 Position; // anchor position on the Viewport map.

        /// <summary>
        /// The fallback order is DisplayName, then the level's LevelName, then Id, then the literal
        /// "Node", so the label is never empty.
        /// </summary>
        public string Name
            => !string.IsNullOrEmpty(DisplayName) ? DisplayName
             : Level != null ? Level.LevelName
             : !string.IsNullOrEmpty(Id) ? Id : "Node";

        public LevelDataSO Level;      // when Kind == Level
        public string TownScene = "Town"; // scene name when Kind == Town
        /// <summary>
        /// These are Ids, not references. Resolve them through Find, which returns null for an
        /// empty or unknown Id.
        /// </summary>
        public List<string> Connections = new List<string>(); // Ids this node leads to.
    }
}
