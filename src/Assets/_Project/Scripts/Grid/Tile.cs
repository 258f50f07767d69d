using Phalanx.Core;
using Phalanx.Grid.Events;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Grid
{
    /// <summary>
    /// One cell of the battlefield, on the cube <see cref="GridSystem.Build"/> creates for it (its
    /// BoxCollider is what <c>GridInputHandler</c>'s ray finds). Holds the cell's coordinates, height
    /// tier, travel type and painted content, the unit standing on it and the body lying on it, and
    /// shows the cell's state by tinting its renderer: the ground colour, then the highlight, then the
    /// hover cursor, then the confirm marker of a previewed target.
    /// </summary>
    public class Tile : MonoBehaviour
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private static readonly Color CursorColor = new Color(1f, 1f, 0.9f);
        private static readonly Color MovementColor = new Color(0.25f, 0.75f, 0.35f);
        private static readonly Color AttackColor = new Color(0.9f, 0.25f, 0.2f);
        private static readonly Color SelectedColor = new Color(0.95f, 0.8f, 0.25f);
        private static readonly Color ConfirmColor = new Color(1f, 0.55f, 0.1f);

        private const float HighlightMix = 0.55f;
        private const float CursorMix = 0.45f;
        private const float ConfirmMix = 0.7f;

        private Renderer _renderer;
        private MaterialPropertyBlock _mpb;
        private Color _groundColor = Color.white;
        private bool _cursor;
        private bool _confirm;

        /// <summary>Grid coordinates: x across, y = the grid's z row.</summary>
        public Vector2Int Coord { get; private set; }

        /// <summary>Height tier; the top of the tile is Height × <see cref="GridSystem.HeightStep"/> above the grid.</summary>
        public int Height { get; private set; }

        /// <summary>Normal ground, Impassable (a blocked, raised cell) or Void (no platform).</summary>
        public TileType Type { get; private set; }

        /// <summary>Painted content (hazard, deployment tag, ground-blocking water or gap), or null.</summary>
        public TileContentSO Content { get; private set; }

        /// <summary>Ground material; gives the tile its base colour (<see cref="GroundPalette"/>).</summary>
        public GroundType Ground { get; private set; }

        /// <summary>The unit standing here (a large unit claims every cell of its footprint), or null.</summary>
        public IUnit Occupant { get; set; }

        /// <summary>The body of a unit that died here, or null. A corpse does not occupy the tile.</summary>
        public IUnit Corpse { get; set; }

        /// <summary>The highlight last set by <see cref="SetHighlight"/>.</summary>
        public TileHighlight Highlight { get; private set; }

        /// <summary>Height of the tile's top in the grid's local space (where units stand).</summary>
        internal float LocalTop { get; private set; }

        /// <summary>True while a unit that still exists stands here.</summary>
        public bool IsOccupied => IsPresent(Occupant);

        /// <summary>
        /// True for ground a walker can stand on: a Normal tile whose content (if any) does not
        /// block ground movement. Impassable and Void tiles and ground-blocking content (deep
        /// water, a gap) are not walkable.
        /// </summary>
        public bool IsWalkable => Type == TileType.Normal && (Content == null || !Content.BlocksGround);

        /// <summary>Sets up the tile once, right after <see cref="GridSystem.Build"/> created it.</summary>
        internal void Init(Vector2Int coord, int height, TileType type, TileContentSO content, GroundType ground, float localTop, Renderer renderer)
        {
            Coord = coord;
            Height = height;
            Type = type;
            Content = content;
            Ground = ground;
            LocalTop = localTop;
            _renderer = renderer;
            _groundColor = GroundPalette.ColorFor(ground);
            if (type == TileType.Impassable)
            {
                _groundColor = _groundColor * 0.6f;
                _groundColor.a = 1f;
            }
            if (_renderer != null && type == TileType.Void)
            {
                _renderer.enabled = false; // no platform to draw; the collider still answers the cursor
            }
            Highlight = TileHighlight.None;
            Refresh();
        }

        /// <summary>Shows a highlight (movement reach, attack range, the selected unit's cell…) or clears it with None.</summary>
        public void SetHighlight(TileHighlight highlight)
        {
            Highlight = highlight;
            Refresh();
        }

        /// <summary>Marks the tile as a confirmed target of the attack being previewed.</summary>
        public void SetConfirm(bool on)
        {
            _confirm = on;
            Refresh();
        }

        /// <summary>Shows the hover cursor on this tile (also used on the other cells of a hovered large unit).</summary>
        public void SetCursorOverlay(bool on)
        {
            _cursor = on;
            Refresh();
        }

        /// <summary>The player clicked this tile: publishes <see cref="TileSelectedEvent"/>.</summary>
        public void Select()
        {
            EventBus.Publish(new TileSelectedEvent(this));
        }

        /// <summary>The cursor moved onto this tile: shows the cursor and publishes <see cref="TileCursorEnteredEvent"/>.</summary>
        public void CursorEnter()
        {
            SetCursorOverlay(true);
            EventBus.Publish(new TileCursorEnteredEvent(this));
        }

        /// <summary>The cursor left this tile: hides the cursor and publishes <see cref="TileCursorExitedEvent"/>.</summary>
        public void CursorExit()
        {
            SetCursorOverlay(false);
            EventBus.Publish(new TileCursorExitedEvent(this));
        }

        /// <summary>True when <paramref name="unit"/> is set and, being a Unity object, not destroyed.</summary>
        private static bool IsPresent(IUnit unit) => unit is Object obj ? obj != null : unit != null;

        private void Refresh()
        {
            if (_renderer == null)
            {
                return;
            }
            Color c = _groundColor;
            Color? tint = HighlightColor(Highlight);
            if (tint.HasValue)
            {
                c = Mix(c, tint.Value, HighlightMix);
            }
            if (_cursor)
            {
                c = Mix(c, CursorColor, CursorMix);
            }
            if (_confirm)
            {
                c = Mix(c, ConfirmColor, ConfirmMix);
            }
            _mpb ??= new MaterialPropertyBlock();
            _mpb.SetColor(BaseColorId, c);
            _renderer.SetPropertyBlock(_mpb);
        }

        private static Color? HighlightColor(TileHighlight highlight)
        {
            switch (highlight)
            {
                case TileHighlight.Cursor: return CursorColor;
                case TileHighlight.Movement: return MovementColor;
                case TileHighlight.Attack: return AttackColor;
                case TileHighlight.Selected: return SelectedColor;
                default: return null;
            }
        }

        private static Color Mix(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1f);
    }
}
