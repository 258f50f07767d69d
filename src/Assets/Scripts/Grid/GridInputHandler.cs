/*
 * Tracks which grid tile the mouse points at each frame, highlights it along with every tile of a
 * multi-cell unit standing on it, and selects it on a left click. Event bus handlers switch
 * hovering off while a combat preview is shown or while the player turn phase is outside move and
 * target selection. While a preview is shown, the targets' tiles are marked as confirmed instead,
 * until the preview hides. Hover state is held in _hovered, _hoverGroup and _hoveredUnit, and
 * ClearHover must run before a new tile is entered so the previous overlays are removed.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.InputSystem;

using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.UI;
using Phalanx.Units;

namespace Phalanx.Grid {
    public class GridInputHandler : MonoBehaviour {
        Camera _cam;
        Tile _hovered;
        Unit _hoveredUnit;
        /// <summary>
        /// Holds the hovered tile first, then any sibling tiles of a multi-cell occupant, so
        /// ClearHover can undo every overlay it set.
        /// </summary>
        readonly List<Tile> _hoverGroup = new List<Tile>();
        readonly List<Tile> _confirmTiles = new List<Tile>();
        /// <summary>
        /// Reused hit buffer, so a ray crossing more than 24 colliders silently drops the extra
        /// hits.
        /// </summary>
        readonly RaycastHit[] _hits = new RaycastHit[24];
        bool _previewActive;
        bool _suppressSelector;

        void Start() {
            _cam = Camera.main;
        }

        void OnEnable() {
            EventBus.Subscribe<CombatPreviewShownEvent>(OnPreviewShown);
            EventBus.Subscribe<CombatPreviewHiddenEvent>(OnPreviewHidden);
            EventBus.Subscribe<PlayerTurnPhaseChangedEvent>(OnPhaseChanged);
        }

        void OnDisable() {
            EventBus.Unsubscribe<CombatPreviewShownEvent>(OnPreviewShown);
            EventBus.Unsubscribe<CombatPreviewHiddenEvent>(OnPreviewHidden);
            EventBus.Unsubscribe<PlayerTurnPhaseChangedEvent>(OnPhaseChanged);
        }

        void OnPreviewShown(CombatPreviewShownEvent e) {
            // the dialog replaces the hover highlight; mark the targets' tiles as confirmed
            _previewActive = true;
            ClearHover();
            _confirmTiles.Clear();
            var grid = GridSystem.Instance;
            if (grid != null) {
                // An empty or missing targets array falls back to the single defender.
                var targets = (e.Targets != null && e.Targets.Length > 0)
                    ? e.Targets : new[] { e.Defender };
                foreach (var target in targets) {
                    if (target == null) continue;
                    foreach (var cell in target.Cells) {
                        var tile = grid.GetTile(cell);
                        if (tile != null) {
                            tile.SetConfirm(true);
                            _confirmTiles.Add(tile);
                        }
                    }
                }
            }
        }

        void OnPreviewHidden(CombatPreviewHiddenEvent _) {
            _previewActive = false;
            foreach (var tile in _confirmTiles) {
                if (tile != null) {
                    tile.SetConfirm(false);
                }
            }
            _confirmTiles.Clear();
        }

        void OnPhaseChanged(PlayerTurnPhaseChangedEvent e) {
            // The default phase value, MoveSelect and TargetSelect leave the selector active; any
            // other phase suppresses it and clears the current hover.
            _suppressSelector = e.Phase != default(PlayerTurnPhase)
                                && e.Phase != PlayerTurnPhase.MoveSelect
                                && e.Phase != PlayerTurnPhase.TargetSelect;
            if (_suppressSelector) {
                ClearHover();
            }
        }

        void Update() {
            if (_cam == null || GridSystem.Instance == null) {
                return;
            }
            // Clearing here on every blocked frame ensures no highlight lingers while input is
            // locked or a dialog is open.
            if (CombatInput.IsLocked || _previewActive || _suppressSelector) {
                ClearHover();
                return;
            }
            var mouse = Mouse.current;
            if (mouse == null) {
                return;
            }
            var mousePos = mouse.position.ReadValue();
            // A pointer over UI drops the hover so clicks on UI never select a tile underneath.
            if (UIPointerGuard.Blocks(mousePos)) {
                ClearHover();
                return;
            }
            var ray = _cam.ScreenPointToRay(mousePos);

            var tile = ResolveTile(ray);
            // Hover is rebuilt only when the resolved tile changes, so CursorEnter fires once per
            // tile entered.
            if (tile != _hovered) {
                ClearHover();
                _hovered = tile;
                if (tile != null) {
                    EnterHover(tile);
                }
            }

            if (mouse.leftButton.wasPressedThisFrame && _hovered != null) {
                _hovered.Select();
            }

        }

        void EnterHover(Tile tile) {
            _hoverGroup.Add(tile);
            tile.CursorEnter();
            var unit = tile.Occupant as Unit;
            // The Contains check keeps the hovered tile itself, which is one of the unit's cells,
            // from getting a second entry and an overlay call.
            if (unit != null && unit.FootprintSize > 1) {
                foreach (var cell in unit.Cells) {
                    var sibling = GridSystem.Instance.GetTile(cell);
                    if (sibling != null && _hoverGroup.Contains(sibling) == false) {
                        _hoverGroup.Add(sibling);
                        sibling.SetCursorOverlay(true);
                    }
                }
            }
            if (unit != null) {
                _hoveredUnit = unit;
                unit.SetHovered(true);
            }
        }

        void ClearHover() {
            foreach (var tile in _hoverGroup) {
                // Only the primary tile received CursorEnter, so it alone gets CursorExit;
                // siblings only had the overlay set.
                if (tile == _hovered) {
                    tile.CursorExit();
                }
                else {
                    tile.SetCursorOverlay(false);
                }
            }
            _hoverGroup.Clear();
            if (_hoveredUnit != null) {
                _hoveredUnit.SetHovered(false);
                _hoveredUnit = null;
            }
            // Reset after the loop, because the loop compares each entry against _hovered.
            _hovered = null;
        }

        Tile ResolveTile(Ray ray) {
            // RaycastNonAlloc returns hits in no guaranteed order, so the loop below picks the
            // nearest by distance.
            int n = Physics.RaycastNonAlloc(ray, _hits);
            if (n == 0) {
                return null;
            }
            var grid = GridSystem.Instance;
            Tile nearest = null;
            float nearestDist = float.MaxValue;
            Vector3 hitPoint = default;
            float minDist = float.MaxValue;
            for (int i = 0; i < n; i++) {
                var h = _hits[i];
                if (h.distance < minDist) {
                    minDist = h.distance;
                    hitPoint = h.point;
                }
                Tile tile = null;
                if (h.collider.TryGetComponent(out Tile direct)) {
                    tile = direct;
                }
                else {
                    // A hit on a unit's collider maps to the tile at the unit's GridCoord, so
                    // pointing at a tall model still hovers its tile.
                    var unit = h.collider.GetComponentInParent<Unit>();
                    if (unit != null) {
                        tile = grid.GetTile(unit.GridCoord);
                    }
                }
                if (tile != null && h.distance < nearestDist) {
                    nearest = tile;
                    nearestDist = h.distance;
                }
            }
            // If no hit was a tile or unit, the closest hit of any collider is converted to a grid
            // cell; GetTile may still yield null there.
            return nearest != null ? nearest : grid.GetTile(grid.WorldToGrid(hitPoint));
        }

    }
}
