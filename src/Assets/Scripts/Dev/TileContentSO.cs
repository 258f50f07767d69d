using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Content painted on a tile (map-specific contents). Defines both how movement passes over it
    /// and what it does when a unit ends its move there.
    /// Data-driven: add an asset of a new type + paint it = a new trap/surface, no code change.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/TileContent")]
    public class TileContentSO : ScriptableObject
    {
        [Header("Identity")]
        public string DisplayName;
        public Sprite Icon;                 // tile-content selector button icon

        [Header("Movement")]
        [Tooltip("Walkers can't enter (gap / deep water). Only obstacle-clearing movers (fly / hover) cross. Swim will relax this for water later.")]
        public bool BlocksGround = false;

        [Header("Hazard (when a unit ends its move here)")]
        [Min(0)] public int DamageOnEnter = 0;
        public ElementFlags Element = ElementFlags.None;   // element of the damage

        [Header("Tag")]
        [Tooltip("Marks the tile as part of the player's pre-battle DEPLOYMENT ZONE (placement phase). Not a hazard — a paintable tag that reuses the existing tile-content brush.")]
        public bool IsDeploymentZone = false;
        public Color EditorColor = new Color(0.3f, 0.6f, 1f);
        [Tooltip("Flying / hovering units skip it — 'fly avoids traps'.")]
        public bool AerialImmune = true;
    }
}
