/*
 * Builds and runs the world-map screen with UI Toolkit: a pannable, zoomable map of nodes joined
 * by drawn paths, an animated party token, an "Enter" confirm panel and an Escape pause menu.
 * Build creates the whole element tree from the assigned map asset, places the party at the saved
 * or start node, and is run again whenever the panel root is found empty. Clicking a node runs a
 * breadth-first search over its links, and a coroutine then walks the token node by node, saving
 * each stop through MapProgress. Confirming the current node hands off to SceneLoader and
 * GameStateManager, opening a town scene or a battle. Pan and zoom share _pan and _zoom, which
 * ApplyTransform turns into the content's translate and scale.
 */
using System.Collections;
using System.Collections.Generic;
using Phalanx.Core;
using Phalanx.Core.States;
using Phalanx.Data;
using Phalanx.Party;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    [RequireComponent(typeof(UIDocument))]
    public class WorldMapScreen : MonoBehaviour
    {
        /// <summary>
        /// Source of node positions, links, map size, background and start node; without it Build
        /// shows only a notice label.
        /// </summary>
        [SerializeField] private MapDataSO    _map;
        [SerializeField] private StyleSheet   _styleSheet;
        [SerializeField] private Sprite       _nodeSprite;
        [SerializeField] private Sprite       _glowSprite;
        /// <summary>
        /// Animation frames for the party token; frame 0 is the still image, and two or more frames
        /// are needed for StartParty to animate.
        /// </summary>
        [SerializeField] private Sprite[]     _partyFrames;
        /// <summary>
        /// Added to a node's position to give the token's centre, so the token can sit beside the
        /// pin instead of covering it.
        /// </summary>
        [SerializeField] private Vector2      _partyOffset;
        [SerializeField] private Texture2D    _parchment;
        /// <summary>
        /// Frames per second of the token animation; values below 1 are treated as 1.
        /// </summary>
        [SerializeField] private float        _partyFps   = 8f;
        /// <summary>
        /// Travel speed in content pixels per second; each step lasts its distance divided by this
        /// value.
        /// </summary>
        [SerializeField] private float        _moveSpeed  = 520f;

        [SerializeField] private float        _minZoom    = 0.4f;
        [SerializeField] private float        _maxZoom    = 1.5f;
        /// <summary>
        /// Zoom change per wheel notch, as a fraction of the current zoom, so every notch scales
        /// the view by the same ratio.
        /// </summary>
        [SerializeField] private float        _zoomStep   = 0.12f;
        [SerializeField] private string       _titleScene = "Title";
        [SerializeField] private string       _campScene  = "Camp";
        [SerializeField] private bool         _showCoords = true;

        private const float NodeSize  = 46f;
        private const float PartySize = 60f;

        private UIDocument      _doc;
        private VisualElement   _viewport, _content, _pathLayer, _party, _confirmPanel;
        private Label           _confirmLabel, _coordLabel;
        private VisualElement   _menuOverlay, _menuButtons, _quitConfirm;
        private Label           _saveFeedback;
        private bool            _menuOpen;
        /// <summary>
        /// Node views keyed by node Id; RefreshGlows walks this dictionary, so Build clears it
        /// before rebuilding.
        /// </summary>
        private readonly Dictionary<string, NodeView> _nodes = new Dictionary<string, NodeView>();

        private float      _zoom = 1f;
        /// <summary>
        /// _current is where the party stands; _pending is the node the confirm panel will enter,
        /// null while the panel is hidden.
        /// </summary>
        private MapNodeData _current, _pending;
        /// <summary>
        /// Non-null while the party is walking; OnNodeClicked ignores clicks until WalkPath clears
        /// it.
        /// </summary>
        private Coroutine  _moving;

        /// <summary>
        /// Pixel translation of the content inside the viewport; after ClampPan each axis is at
        /// most zero.
        /// </summary>
        private Vector2 _pan;
        private int _frame;
        /// <summary>
        /// Set after the first usable layout has fitted and centred the map, so later geometry
        /// changes keep the user's pan and zoom.
        /// </summary>
        private bool _fitted;
        private bool _dragging;

        private void Awake() { _doc = GetComponent<UIDocument>(); }

        private void Start() { Build(); }

        // UI can vanish if something clears the panel root; rebuild when that happens.
        private void Update()
        {
            // A missing map still leaves a notice label in the root, so this check does not
            // rebuild every frame.
            var root = _doc != null ? _doc.rootVisualElement : null;
            if (root != null && root.childCount == 0) Build();

            // Toggle the pause menu.
            var k = Keyboard.current;
            if (k != null && k.escapeKey.wasPressedThisFrame) ToggleMenu();
        }

        private void Build()
        {
            var root = _doc.rootVisualElement;
            // Build can run more than once, so the old tree, the node views and the fit flag are
            // all reset before anything is added.
            root.Clear();
            _nodes.Clear();
            _fitted = false;

            Phalanx.Core.UITheme.Apply(root);
            // The Contains check keeps a rebuild from attaching the same style sheet twice.
            if (_styleSheet != null && !root.styleSheets.Contains(_styleSheet)) root.styleSheets.Add(_styleSheet);
            root.style.flexGrow = 1;

            if (_map == null)
            {
                root.Add(new Label("WorldMapScreen: assign a MapData asset."));
                return;
            }

            _viewport = new VisualElement();
            _viewport.style.flexGrow = 1;
            _viewport.style.overflow = Overflow.Hidden;
            _viewport.style.backgroundColor = WithAlpha(Phalanx.Core.Palette.Charcoal, 1f);
            // Not picking-ignored: dragging pans empty space. Each node stops its
            // own pointerdown, so clicking a node still travels.
            root.Add(_viewport);

            _content = new VisualElement();
            _content.style.position = Position.Absolute;
            _content.style.width  = _map.MapSize.x;
            _content.style.height = _map.MapSize.y;
            // With a top-left origin, a content point p appears at p * zoom + pan, the mapping
            // that Zoom, CenterOn and the coordinate readout all rely on.
            _content.style.transformOrigin = new TransformOrigin(0, 0, 0);
            if (_map.Background != null)
                _content.style.backgroundImage = new StyleBackground(_map.Background);
            _viewport.Add(_content);

            // The path layer covers the whole content at its origin, so DrawPaths can stroke node
            // positions directly in map coordinates; ignoring picking lets drags reach the
            // viewport.
            _pathLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            _pathLayer.style.position = Position.Absolute;
            _pathLayer.style.left = 0; _pathLayer.style.top = 0;
            _pathLayer.style.width  = _map.MapSize.x;
            _pathLayer.style.height = _map.MapSize.y;
            _pathLayer.generateVisualContent += DrawPaths;
            _content.Add(_pathLayer);

            // Null entries are skipped, so the warning fires only when no node at all was created,
            // even if the list has entries.
            int built = 0;
            foreach (var node in _map.Nodes)
            {
                if (node == null) continue;
                BuildNode(node);
                built++;
            }
            if (built == 0)
                Debug.LogWarning($"[WorldMapScreen] No nodes to render — MapData '{_map.name}' has {(_map.Nodes != null ? _map.Nodes.Count : 0)} node entries.");

            // The party token is added after the nodes so it draws above the pins and labels.
            BuildParty();
            BuildConfirm(root);

            // Hamburger pause menu (top-left) plus coordinate readout.
            var menuButton = new VisualElement();
            menuButton.style.position = Position.Absolute;
            menuButton.style.left = 14; menuButton.style.top = 12;
            PanelBg.Feather(menuButton);
            menuButton.style.paddingLeft = 6;
            menuButton.style.paddingRight = 6;
            menuButton.style.paddingTop = 2;
            menuButton.style.paddingBottom = 2;
            menuButton.Add(TextButton("☰  Menu", OpenMenu));
            root.Add(menuButton);
            BuildMenu(root);

            if (_showCoords)
            {
                _coordLabel = new Label("x 0   y 0") { pickingMode = PickingMode.Ignore };
                _coordLabel.style.position = Position.Absolute;
                _coordLabel.style.right = 12; _coordLabel.style.bottom = 10;
                _coordLabel.style.color = Phalanx.Core.Palette.Tan;
                _coordLabel.style.fontSize = 13;
                _coordLabel.style.paddingLeft = 8; _coordLabel.style.paddingRight = 8;
                _coordLabel.style.paddingTop = 3;  _coordLabel.style.paddingBottom = 3;
                _coordLabel.style.backgroundColor = WithAlpha(Phalanx.Core.Palette.Charcoal, 0.7f);
                root.Add(_coordLabel);
            }

            // Handlers go on the newly created viewport, so each rebuild registers them once on
            // its own elements.
            _viewport.RegisterCallback<WheelEvent>(OnWheel);
            _viewport.RegisterCallback<PointerDownEvent>(OnPointerDown);
            _viewport.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            _viewport.RegisterCallback<PointerUpEvent>(OnPointerUp);
            _viewport.RegisterCallback<GeometryChangedEvent>(OnViewportGeometry);

            // Placing the party before the first layout lets OnViewportGeometry centre on _current
            // once the viewport has a size.
            SetCurrent(ResolveStart());
            RefreshGlows();
            StartParty();
        }

        // ------------------------------------------------------------------
        // Nodes
        // ------------------------------------------------------------------

        private void BuildNode(MapNodeData data)
        {
            // Fixed 46px container anchored by its CENTER on the node position.
            var root = new VisualElement();
            root.style.position = Position.Absolute;
            // Offsetting by half of NodeSize centres the box on the node position; for example a
            // node at (300, 200) gives a box from (277, 177) to (323, 223).
            root.style.left = data.Position.x - NodeSize * 0.5f;
            root.style.top  = data.Position.y - NodeSize * 0.5f;
            root.style.width = NodeSize;
            root.style.height = NodeSize;
            root.style.alignItems = Align.Center;
            root.style.justifyContent = Justify.Center;

            // Glow halo behind the pin; RefreshGlows sets its opacity and tint.
            var glow = new VisualElement { pickingMode = PickingMode.Ignore };
            glow.style.position = Position.Absolute;
            // The halo is 1.9 times the node box, about 87px, so it shows around the pin.
            glow.style.width = NodeSize * 1.9f; glow.style.height = NodeSize * 1.9f;
            glow.style.opacity = 0;
            if (_glowSprite != null)
                glow.style.backgroundImage = new StyleBackground(_glowSprite);
            else
            {
                glow.style.backgroundColor = Color.white;
                RoundFull(glow);
            }
            root.Add(glow);

            var node = new VisualElement { pickingMode = PickingMode.Ignore };
            node.style.width = NodeSize; node.style.height = NodeSize;
            if (_nodeSprite != null)
                node.style.backgroundImage = new StyleBackground(_nodeSprite);
            else
            {
                // Placeholder pin: a gold diamond with a dark-brown ring.
                node.style.backgroundColor = Phalanx.Core.Palette.Gold;
                node.style.rotate = new Rotate(new Angle(45f));   // diamond out of a square
                SetBorder(node, Phalanx.Core.Palette.DarkBrown, 2f, 4f);
                // 46*0.7 gives a 32px footprint; the pin keeps its 46px center anchor.
                node.style.width = NodeSize * 0.7f; node.style.height = NodeSize * 0.7f;
            }
            root.Add(node);

            // Straight child so the label centers cleanly under the 46px pin.
            var label = new Label(data.Name) { pickingMode = PickingMode.Ignore };
            label.style.position = Position.Absolute;
            // top = 40 places the label just under the pin, and left = (46 - 160) / 2 = -57
            // centres the 160px-wide label on the 46px box.
            label.style.top = NodeSize - 6;
            label.style.width = 160; label.style.left = (NodeSize - 160) * 0.5f;
            label.style.unityTextAlign = TextAnchor.UpperCenter;
            label.style.color = new Color(1f, 0.96f, 0.86f);
            label.style.fontSize = 14;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.unityTextOutlineWidth = 1.5f;
            label.style.unityTextOutlineColor = new Color(0.12f, 0.08f, 0.05f, 0.95f);
            root.Add(label);

            // Each view keeps the node data for comparison with _current and the glow element for
            // RefreshGlows.
            var view = new NodeView { Data = data, Glow = glow };

            // Stopping pointerdown keeps the viewport from starting a drag, while the click event
            // still reaches the node.
            root.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            root.RegisterCallback<PointerEnterEvent>(_ => { view.Hover = true; RefreshGlows(); });
            root.RegisterCallback<PointerLeaveEvent>(_ => { view.Hover = false; RefreshGlows(); });
            root.RegisterCallback<ClickEvent>(_ => OnNodeClicked(data));

            // A duplicate Id replaces the earlier entry, so only the view added last for that Id
            // is refreshed by RefreshGlows.
            _nodes[data.Id] = view;
            _content.Add(root);
        }

        private void BuildParty()
        {
            _party = new VisualElement { pickingMode = PickingMode.Ignore };
            _party.style.position = Position.Absolute;
            _party.style.width = PartySize; _party.style.height = PartySize;
            if (_partyFrames != null && _partyFrames.Length > 0 && _partyFrames[0] != null)
                _party.style.backgroundImage = new StyleBackground(_partyFrames[0]);
            else
            {
                // Placeholder: a small round token when no party frames are set.
                _party.style.backgroundColor = Phalanx.Core.Palette.Blue;
                RoundFull(_party);
            }
            // The token is not placed here; SetCurrent and PlaceParty set its left and top.
            _content.Add(_party);
        }

        private void BuildConfirm(VisualElement root)
        {
            _confirmPanel = new VisualElement();
            _confirmPanel.style.position = Position.Absolute;
            _confirmPanel.style.left = 0; _confirmPanel.style.right = 0;
            _confirmPanel.style.bottom = 40;
            _confirmPanel.style.alignItems = Align.Center;
            // Hidden until ShowConfirm; WalkPath hides it again when a walk starts.
            _confirmPanel.style.display = DisplayStyle.None;

            // Parchment-feathered box holding the prompt and its buttons.
            var box = new VisualElement();
            box.style.alignItems = Align.Center;
            PanelBg.Feather(box);
            box.style.paddingTop = 14; box.style.paddingBottom = 14;
            box.style.paddingLeft = 24; box.style.paddingRight = 24;

            _confirmLabel = new Label("Enter?");
            _confirmLabel.AddToClassList("label-bold");
            _confirmLabel.style.fontSize = 16;
            _confirmLabel.style.marginBottom = 10;
            box.Add(_confirmLabel);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            // Enter acts on _pending, the node last passed to ShowConfirm, not on the node under
            // the pointer.
            row.Add(TextButton("Enter", ConfirmStart));
            var cancel = TextButton("Cancel", HideConfirm);
            cancel.style.marginLeft = 8;
            row.Add(cancel);
            box.Add(row);

            _confirmPanel.Add(box);
            root.Add(_confirmPanel);
        }

        // The pause menu: overlay + centered panel (Paused / Camp / Save /
        // Quit to Title), with a quit confirmation step.
        private void BuildMenu(VisualElement root)
        {
            _menuOpen = false;

            _menuOverlay = new VisualElement();
            _menuOverlay.style.position = Position.Absolute;
            _menuOverlay.style.left = 0; _menuOverlay.style.right = 0;
            _menuOverlay.style.top = 0; _menuOverlay.style.bottom = 0;
            _menuOverlay.style.alignItems = Align.Center;
            _menuOverlay.style.justifyContent = Justify.Center;
            _menuOverlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
            _menuOverlay.style.display = DisplayStyle.None;
            // Clicks on the dark backdrop close the menu; the panel below stops its own clicks so
            // that pressing its buttons does not close it.
            _menuOverlay.RegisterCallback<ClickEvent>(_ => CloseMenu());   // click outside = resume

            var panel = new VisualElement();
            panel.style.minWidth = 280;
            panel.style.alignItems = Align.Center;
            PanelBg.Feather(panel);
            panel.style.paddingTop = 22; panel.style.paddingBottom = 22;
            panel.style.paddingLeft = 28; panel.style.paddingRight = 28;
            // Without this, every click inside the panel would bubble to the overlay and resume
            // the game.
            panel.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            var title = new Label("Paused");
            title.AddToClassList("label-bold");
            title.style.fontSize = 22;
            title.style.marginBottom = 16;
            panel.Add(title);

            _menuButtons = new VisualElement();
            _menuButtons.style.width = 220;
            _menuButtons.Add(MenuButton("Camp", GoCamp));
            _menuButtons.Add(MenuButton("Save Game", DoSave));
            _menuButtons.Add(MenuButton("Quit to Title", AskQuit));
            _menuButtons.Add(MenuButton("Resume", CloseMenu));
            panel.Add(_menuButtons);

            _saveFeedback = new Label(string.Empty);
            _saveFeedback.style.color = new Color(0.72f, 0.9f, 0.62f);
            _saveFeedback.style.fontSize = 12;
            _saveFeedback.style.marginTop = 8;
            panel.Add(_saveFeedback);

            // In-menu quit confirmation (hides the menu buttons while shown).
            _quitConfirm = new VisualElement();
            _quitConfirm.style.width = 240;
            _quitConfirm.style.display = DisplayStyle.None;
            var q = new Label("Return to the title screen? Unsaved progress may be lost.");
            q.AddToClassList("label");
            q.style.fontSize = 14;
            q.style.whiteSpace = WhiteSpace.Normal;
            q.style.unityTextAlign = TextAnchor.MiddleCenter;
            q.style.marginBottom = 12;
            _quitConfirm.Add(q);
            var qRow = new VisualElement();
            qRow.style.flexDirection = FlexDirection.Row;
            qRow.style.justifyContent = Justify.Center;
            qRow.Add(TextButton("Quit", QuitToTitle));
            var qCancel = TextButton("Cancel", CancelQuit);
            qCancel.style.marginLeft = 8;
            qRow.Add(qCancel);
            _quitConfirm.Add(qRow);
            panel.Add(_quitConfirm);

            _menuOverlay.Add(panel);
            root.Add(_menuOverlay);
        }

        private void OpenMenu()
        {
            if (_menuOverlay == null) return;
            // Each opening resets the menu to its buttons, hides any quit prompt and clears the
            // old save message.
            ShowMenuRoot();
            _menuOverlay.style.display = DisplayStyle.Flex;
            _menuOpen = true;
        }

        private void CloseMenu()
        {
            if (_menuOverlay == null) return;
            _menuOverlay.style.display = DisplayStyle.None;
            _menuOpen = false;
        }

        /// <summary>
        /// Escape in Update comes through here, so the key both opens the menu and closes it,
        /// following _menuOpen.
        /// </summary>
        private void ToggleMenu() { if (_menuOpen) CloseMenu(); else OpenMenu(); }

        private void ShowMenuRoot()
        {
            if (_menuButtons != null) _menuButtons.style.display = DisplayStyle.Flex;
            if (_quitConfirm != null) _quitConfirm.style.display = DisplayStyle.None;
            if (_saveFeedback != null) _saveFeedback.text = string.Empty;
        }

        private void GoCamp()
        {
            // The loader is checked before the state transition, so the game state is not changed
            // when no scene can load.
            if (SceneLoader.Instance == null)
            {
                Debug.LogError("[WorldMapScreen] No SceneLoader.");
                return;
            }
            GameStateManager.Instance?.Transition(new ExplorationState());
            SceneLoader.Instance.LoadScene(_campScene);
        }

        private void DoSave()
        {
            // Into the active slot, or a new one when none is active (whatever the Autosave setting).
            SaveSystem.Save(PartyState.Instance, SaveSystem.ActiveSlotId ?? SaveSystem.NewSlotId());
            if (_saveFeedback != null) _saveFeedback.text = "Game saved.";
        }

        private void AskQuit()
        {
            // With no party state there is nothing to lose, so the quit prompt is skipped and the
            // title loads at once.
            if (!HasProgress()) { QuitToTitle(); return; }
            // Hiding the button list while the prompt shows leaves only Quit or Cancel to choose;
            // CancelQuit restores it through ShowMenuRoot.
            if (_menuButtons != null) _menuButtons.style.display = DisplayStyle.None;
            if (_quitConfirm != null) _quitConfirm.style.display = DisplayStyle.Flex;
        }

        private void CancelQuit() { ShowMenuRoot(); }

        private void QuitToTitle()
        {
            if (SceneLoader.Instance == null)
            {
                Debug.LogError("[WorldMapScreen] No SceneLoader.");
                return;
            }
            // Like GoCamp, nothing changes unless a SceneLoader exists, and the state transition
            // comes before the scene load.
            GameStateManager.Instance?.Transition(new MainMenuState());
            SceneLoader.Instance.LoadScene(_titleScene);
        }

        /// <summary>
        /// Progress here means only that a PartyState instance exists; its contents are not
        /// checked.
        /// </summary>
        private bool HasProgress() => PartyState.Instance != null;

        // ------------------------------------------------------------------
        // Paths
        // ------------------------------------------------------------------

        private void DrawPaths(MeshGenerationContext ctx)
        {
            // Called by UI Toolkit whenever the path layer repaints; connections are drawn
            // straight from node to node.
            if (_map == null) return;
            ctx.painter2D.lineWidth = 4f;
            ctx.painter2D.strokeColor = WithAlpha(Phalanx.Core.Palette.Gold, 0.8f);

            // Links can be listed on both ends, so each pair is drawn once under a key of its two
            // Ids in ordinal order; A linking B and B linking A both give the key "A|B".
            var drawn = new HashSet<string>();
            foreach (var node in _map.Nodes)
            {
                if (node?.Connections == null) continue;
                foreach (var id in node.Connections)
                {
                    var other = _map.Find(id);
                    // A connection Id with no matching node is skipped rather than drawn.
                    if (other == null) continue;
                    string key = string.CompareOrdinal(node.Id, other.Id) < 0
                        ? node.Id + "|" + other.Id : other.Id + "|" + node.Id;
                    if (!drawn.Add(key)) continue;

                    ctx.painter2D.BeginPath();
                    ctx.painter2D.MoveTo(node.Position);
                    ctx.painter2D.LineTo(other.Position);
                    ctx.painter2D.Stroke();
                }
            }
        }

        // ------------------------------------------------------------------
        // Glows
        // ------------------------------------------------------------------

        private void RefreshGlows()
        {
            // Priority runs hover, then current node, then uncleared battle, then none, so a
            // hovered current node shows the gold hover glow.
            foreach (var v in _nodes.Values)
            {
                Color tint;
                float alpha;
                if (v.Hover)
                {
                    tint = new Color(0.95f, 0.78f, 0.35f);   // warm gold on hover
                    alpha = 0.9f;
                }
                else if (v.Data == _current)
                {
                    tint = new Color(1f, 1f, 0.95f);         // soft white for current
                    alpha = 0.5f;
                }
                else if (IsUncleared(v.Data))
                {
                    tint = new Color(0.85f, 0.28f, 0.22f);   // red for an available battle
                    alpha = 0.45f;
                }
                else
                {
                    tint = Color.white;
                    alpha = 0f;
                }

                // A glow sprite is tinted through the image tint colour; the round fallback has no
                // image, so its background colour takes the tint instead.
                v.Glow.style.opacity = alpha;
                if (_glowSprite != null) v.Glow.style.unityBackgroundImageTintColor = tint;
                else v.Glow.style.backgroundColor = tint;
            }
        }

        /// <summary>
        /// A node counts as uncleared only when it is a battle with a level whose name MapProgress
        /// does not list as cleared; other kinds never glow red.
        /// </summary>
        private static bool IsUncleared(MapNodeData n)
            => n.Kind == WorldNodeKind.Battle && n.Level != null && !MapProgress.IsCleared(n.Level.LevelName);

        // ------------------------------------------------------------------
        // Node click + pathfinding
        // ------------------------------------------------------------------

        private void OnNodeClicked(MapNodeData node)
        {
            // Clicks are ignored during a walk, so a second path cannot start over the running
            // coroutine.
            if (node == null || _moving != null) return;
            // Clicking the node the party already stands on offers to enter it instead of moving.
            if (node == _current) { ShowConfirm(node); return; }

            var path = FindPath(_current, node);
            // An unreachable target gives null, and nothing happens.
            if (path != null && path.Count > 0) _moving = StartCoroutine(WalkPath(path));
        }

        private List<MapNodeData> FindPath(MapNodeData from, MapNodeData to)
        {
            if (from == null || to == null) return null;

            // Breadth-first search: came holds each reached node's predecessor, with from mapped
            // to null, so the first path found has the fewest hops, whatever the pixel lengths.
            var came = new Dictionary<MapNodeData, MapNodeData> { [from] = null };
            var frontier = new Queue<MapNodeData>();
            frontier.Enqueue(from);

            while (frontier.Count > 0)
            {
                var cur = frontier.Dequeue();
                // Stopping when the target is dequeued is enough, because its predecessor was
                // recorded when it was first enqueued.
                if (cur == to) break;
                foreach (var next in Neighbors(cur))
                {
                    if (came.ContainsKey(next)) continue;
                    came[next] = cur;
                    frontier.Enqueue(next);
                }
            }

            // The target was never reached, so there is no path.
            if (!came.ContainsKey(to)) return null;
            var path = new List<MapNodeData>();
            // Walking back from the target stops at from, so the list holds every stop after the
            // start and ends at the target; from == to yields an empty list.
            for (var at = to; at != null && at != from; at = came[at])
                path.Add(at);
            path.Reverse();
            return path;
        }

        private IEnumerable<MapNodeData> Neighbors(MapNodeData n)
        {
            foreach (var other in _map.Nodes)
            {
                // Nodes with an empty Id are never neighbours, since links are matched by Id.
                if (other == null || other == n || string.IsNullOrEmpty(other.Id)) continue;
                // A link listed on either node counts both ways, so travel along edges is
                // undirected.
                bool linked = (n.Connections != null && n.Connections.Contains(other.Id))
                           || (other.Connections != null && other.Connections.Contains(n.Id));
                if (linked) yield return other;
            }
        }

        // ------------------------------------------------------------------
        // Party movement
        // ------------------------------------------------------------------

        private IEnumerator WalkPath(List<MapNodeData> path)
        {
            // The panel is hidden at the start, so a walk never shows a prompt for a node the
            // party is leaving.
            HideConfirm();
            foreach (var next in path)
                yield return StepTo(next);
            // _moving is cleared before the prompt appears, so clicks are accepted again once the
            // party arrives.
            _moving = null;
            ShowConfirm(_current);
        }

        private IEnumerator StepTo(MapNodeData node)
        {
            Vector2 from = PartyPos(_current), to = PartyPos(node);
            float dist = Vector2.Distance(from, to), t = 0f;
            // t grows by speed * dt / distance, so a step lasts distance / speed seconds; 260px at
            // 520 px/s takes 0.5s. Distances up to 0.1px skip the loop and just arrive.
            while (t < 1f && dist > 0.1f)
            {
                t += Time.deltaTime * _moveSpeed / dist;
                // Clamping t keeps the last frame exactly on the target instead of past it.
                PlaceParty(Vector2.Lerp(from, to, Mathf.Clamp01(t)));
                yield return null;
            }
            // Arrival persists the node and refreshes the glows at every stop, not only at the end
            // of the path.
            SetCurrent(node);
        }

        /// <summary>
        /// A null node gives just the offset, which places the token near the content origin.
        /// </summary>
        private Vector2 PartyPos(MapNodeData n) => (n != null ? n.Position : Vector2.zero) + _partyOffset;

        private void PlaceParty(Vector2 center)
        {
            // left and top are the token's corner, so half of PartySize is subtracted to centre
            // the 60px token on the point.
            _party.style.left = center.x - PartySize * 0.5f;
            _party.style.top  = center.y - PartySize * 0.5f;
        }

        private void StartParty()
        {
            // A single frame, or none, leaves the still image from BuildParty with no timer.
            if (_partyFrames == null || _partyFrames.Length <= 1) return;
            // The interval is in milliseconds: 8 fps gives 125ms per frame.
            long interval = (long)(1000f / Mathf.Max(1f, _partyFps));
            _party.schedule.Execute(() =>
            {
                _frame = (_frame + 1) % _partyFrames.Length;
                // A null frame still advances the counter but keeps the previous image on screen.
                if (_partyFrames[_frame] != null)
                    _party.style.backgroundImage = new StyleBackground(_partyFrames[_frame]);
            }).Every(interval);
        }

        // ------------------------------------------------------------------
        // Current node, confirm, start
        // ------------------------------------------------------------------

        private void SetCurrent(MapNodeData node)
        {
            _current = node;
            if (_current != null) PlaceParty(PartyPos(_current));
            // Persist the stop for save/resume.
            if (_current != null) MapProgress.SetCurrentNode(_current.Id, _current.Name);
            RefreshGlows();
        }

        private MapNodeData ResolveStart()
        {
            // The fallback order is the saved node, then the map's start node, then the first list
            // entry; an empty node list gives null.
            var start = _map.Find(MapProgress.CurrentNode);   // resume where we stopped
            if (start == null)
            {
                start = _map.Find(_map.StartNodeId);
                if (start == null && _map.Nodes.Count > 0) start = _map.Nodes[0];
            }
            return start;
        }

        private void ShowConfirm(MapNodeData node)
        {
            // _pending is what ConfirmStart acts on, so it is kept apart from _current.
            _pending = node;
            if (_confirmLabel != null) _confirmLabel.text = "Enter " + node.Name + "?";
            if (_confirmPanel != null) _confirmPanel.style.display = DisplayStyle.Flex;
        }

        private void HideConfirm()
        {
            _pending = null;
            if (_confirmPanel != null) _confirmPanel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Does nothing unless a node is pending, and gives up before changing game state if no
        /// SceneLoader exists.
        /// </summary>
        private void ConfirmStart()
        {
            if (_pending == null) return;
            if (SceneLoader.Instance == null)
            {
                Debug.LogError("[WorldMapScreen] No SceneLoader — add a persistent _Managers.");
                return;
            }

            // The kind is tested first, so a town enters its TownScene even when it also has a
            // level set.
            if (_pending.Kind == WorldNodeKind.Town)
            {
                // Towns and camps are pausable, exploration-state scenes.
                GameStateManager.Instance?.Transition(new ExplorationState());
                SceneLoader.Instance.LoadScene(_pending.TownScene);
            }
            else if (_pending.Level != null)
            {
                // Every node other than a town is handled as a battle once it has a level; the
                // combat state is set before either scene loads.
                GameStateManager.Instance?.Transition(new CombatState());
                // A populated party gets the pre-combat prep screen;
                // an empty roster goes straight in.
                if (PartyState.Instance != null && PartyState.Instance.Members.Count > 0)
                    SceneLoader.Instance.LoadScene("PreCombat", _pending.Level);
                else
                    SceneLoader.Instance.LoadCombat(_pending.Level);
            }
            else
            {
                Debug.LogWarning($"[WorldMapScreen] Battle node '{_pending.Id}' has no level.");
            }
        }

        // ------------------------------------------------------------------
        // Pan / zoom
        // ------------------------------------------------------------------

        // Viewport gets its real size after layout; fit and center then.
        private void OnViewportGeometry(GeometryChangedEvent _)
        {
            // Before layout the viewport's width is zero, so fitting waits for the first event
            // with a real size and then runs once for each build.
            if (_fitted || _viewport.contentRect.width <= 0f) return;
            _fitted = true;
            // MinZoom is the smallest zoom that still fills the window, so the first view shows as
            // much of the map as can be shown without empty borders.
            _zoom = MinZoom();                        // fit the whole world on first layout
            CenterOn(_current ?? ResolveStart());
        }

        private void OnWheel(WheelEvent evt)
        {
            // A positive vertical delta zooms out and a negative one zooms in, around the pointer.
            if (evt.delta.y != 0f) Zoom(-Mathf.Sign(evt.delta.y), evt.localMousePosition);   // no zoom on a sideways-only scroll
            evt.StopPropagation();
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            _dragging = true;
            // Capturing the pointer keeps move and up events coming to the viewport while the drag
            // leaves it.
            _viewport.CapturePointer(evt.pointerId);
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (_coordLabel != null)
            {
                // This inverts the content transform: at position (400, 300) with pan (-200, -100)
                // and zoom 0.5, the world point is (1200, 800).
                Vector2 w = ((Vector2)evt.localPosition - _pan) / _zoom;   // window -> world
                _coordLabel.text = string.Format("x {0:0}   y {1:0}", w.x, w.y);
            }
            if (!_dragging) return;
            // Movement is added in window pixels, so the map follows the pointer at every zoom
            // level.
            _pan += (Vector2)evt.deltaPosition;
            ClampPan();
            ApplyTransform();
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            // Any pointerup ends the drag and frees the capture taken in OnPointerDown.
            _dragging = false;
            _viewport.ReleasePointer(evt.pointerId);
        }

        private void Zoom(float dir, Vector2 cursor)
        {
            float prev = _zoom;
            // Each notch multiplies zoom by 1 ± step, clamped between MinZoom and _maxZoom; at
            // zoom 1 with step 0.12 one notch in gives 1.12.
            float next = Mathf.Clamp(_zoom + dir * _zoomStep * _zoom, MinZoom(), _maxZoom);
            // At either limit the zoom does not change, so the pan stays as it is.
            if (Mathf.Approximately(next, prev)) return;

            Vector2 world = (cursor - _pan) / _zoom;   // world point under the cursor
            // Example: cursor (500, 300), pan (-100, -50), zoom 1 gives world (600, 350); at 1.12
            // the new pan is (-172, -92), leaving that point under the cursor.
            _pan = cursor - world * next;              // keep it under the cursor
            _zoom = next;
            ClampPan();
            ApplyTransform();
        }

        private void CenterOn(MapNodeData node)
        {
            // With no node the view is only clamped and applied, keeping the current pan.
            if (node == null) { ClampPan(); ApplyTransform(); return; }
            Vector2 size = _viewport.contentRect.size;
            // The pan puts the node's scaled position at the viewport centre; viewport 1600x900,
            // node (2000, 1500), zoom 0.5 gives pan (-200, -300) before clamping.
            _pan = size * 0.5f - node.Position * _zoom;
            ClampPan();
            ApplyTransform();
        }

        private void ApplyTransform()
        {
            // Scale and translate are rewritten together from _zoom and _pan, so these two fields
            // are all the state the view transform needs.
            _content.style.scale = new Scale(new Vector2(_zoom, _zoom));
            _content.style.translate = new Translate(_pan.x, _pan.y, 0f);
        }

        // Ensure the scaled content still fills the window: pan stays between
        // the window edge and the content edge, per axis (so a content that is
        // smaller than the window pins to top-left instead of drifting).
        private void ClampPan()
        {
            Vector2 size = _viewport.contentRect.size;
            float sw = _map.MapSize.x * _zoom;
            float sh = _map.MapSize.y * _zoom;
            // Example: map 4000x3000 at zoom 0.48 in a 1920x1080 window scales to 1920x1440, so
            // pan.x is held at 0 and pan.y at -360 to 0.
            _pan.x = Mathf.Clamp(_pan.x, Mathf.Min(0f, size.x - sw), 0f);
            _pan.y = Mathf.Clamp(_pan.y, Mathf.Min(0f, size.y - sh), 0f);
        }

        private float MinZoom()
        {
            Vector2 size = _viewport.contentRect.size;
            // Before layout, or with a zero map width, the configured minimum is used.
            if (size.x <= 0f || _map.MapSize.x <= 0f) return _minZoom;
            // The larger of the two ratios makes the map cover both axes; 1920x1080 over 4000x3000
            // gives max(0.48, 0.36) = 0.48, and then max with _minZoom 0.4 keeps 0.48.
            float fit = Mathf.Max(size.x / _map.MapSize.x, size.y / _map.MapSize.y);
            return Mathf.Max(_minZoom, fit);   // covers both axes
        }

        private static Button TextButton(string text, System.Action onClick)
        {
            // The action is passed to the Button constructor, which runs it on click.
            var b = new Button(onClick);
            b.text = text;
            b.style.paddingLeft = 14; b.style.paddingRight = 14;
            b.style.paddingTop = 6;   b.style.paddingBottom = 6;
            return b;
        }

        // Full-width button for pause-menu actions.
        private static Button MenuButton(string text, System.Action onClick)
        {
            var b = TextButton(text, onClick);
            b.style.width = Length.Percent(100);
            b.style.marginBottom = 6;
            b.style.fontSize = 15;
            return b;
        }

        private static void RoundFull(VisualElement e)
        {
            // A radius of 999px exceeds half the size of the elements given here, so each one
            // renders as a circle or pill.
            e.style.borderTopLeftRadius = 999; e.style.borderTopRightRadius = 999;
            e.style.borderBottomLeftRadius = 999; e.style.borderBottomRightRadius = 999;
        }

        private static Color WithAlpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Applies one width, colour and corner radius to all four sides; the placeholder diamond
        /// pin uses a 2px border with 4px corners.
        /// </summary>
        private static void SetBorder(VisualElement e, Color c, float w, float r)
        {
            e.style.borderTopWidth = w; e.style.borderBottomWidth = w;
            e.style.borderLeftWidth = w; e.style.borderRightWidth = w;
            e.style.borderTopColor = c; e.style.borderBottomColor = c;
            e.style.borderLeftColor = c; e.style.borderRightColor = c;
            e.style.borderTopLeftRadius = r; e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r; e.style.borderBottomRightRadius = r;
        }

        /// <summary>
        /// Ties a node's data to its glow element and tracks hover, which the pointer enter and
        /// leave handlers set before calling RefreshGlows.
        /// </summary>
        private class NodeView
        {
            public MapNodeData Data;
            public VisualElement Glow;
            public bool Hover;
        }
    }
}
