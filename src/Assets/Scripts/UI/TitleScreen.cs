using System;
using Phalanx.Core;
using Phalanx.Party;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// The title screen: a backdrop image that drifts/scrolls so it never sits static,
    /// the game title, a New Game / Continue / Options menu, and an Options panel.
    /// Purely code-built, like the rest of the UI, on the UIDocument beside it.
    ///
    /// Builds on Start, and rebuilds whenever the document loses its visual tree.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class TitleScreen : MonoBehaviour
    {
        // SerializeFields get their values from the scene's serialized Inspector data,
        // so the scene's values win over these C# defaults.
        [SerializeField]
        private string _worldMapScene = "WorldMap";     // exact name of the world-map scene file
        [SerializeField]
        private string _gameTitle = "PHALANX";

        [SerializeField]
        private string _subtitle = "A Tactics RPG";

        [SerializeField]
        private StyleSheet _styleSheet;                  // optional polish layer

        [SerializeField]
        private Texture2D _background;                   // the backdrop art

        [SerializeField]
        private Vector2 _scrollSpeed = new Vector2(12f, 4f); // px/sec the backdrop drifts

        private UIDocument _doc;
        private VisualElement _bg;       // backdrop layer whose background-position we scroll
        private VisualElement _optionsPanel;
        private VisualElement _saveMenuPanel; // Continue ▸ the shared save-slot menu, fullscreen
        private VisualElement _saveMenuBox;   // re-filled by SaveSlotsView.Build on each open
        private Vector2 _scroll;

        private void Awake()
        {
            _doc = GetComponent<UIDocument>();
        }

        private void Start()
        {
            Build();
        }

        private void Update()
        {
            // The document lost its visual tree (script reload, scene change) — rebuild.
            if (_doc != null && _doc.rootVisualElement != null && _doc.rootVisualElement.childCount == 0)
            {
                Build();
                return;
            }

            if (_bg == null || _background == null)
            {
                return;
            }

            _scroll += _scrollSpeed * Time.deltaTime;
            if (_background.width > 0)
            {
                _scroll.x %= _background.width; // wrap so background-position stays bounded
            }

            if (_background.height > 0)
            {
                _scroll.y %= _background.height;
            }

            _bg.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, new Length(_scroll.x)));
            _bg.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Top, new Length(_scroll.y)));
        }

        private void Build()
        {
            var root = _doc.rootVisualElement;
            root.Clear();
            UITheme.Apply(root);
            if (_styleSheet != null)
            {
                if (!root.styleSheets.Contains(_styleSheet))
                {
                    root.styleSheets.Add(_styleSheet);
                }
            }
            root.style.flexGrow = 1f;
            root.style.backgroundColor = WithAlpha(Palette.Charcoal, 1f);

            // ---- Backdrop: repeats + drifts so it never sits static -------------
            _bg = new VisualElement { pickingMode = PickingMode.Ignore };
            _bg.style.position = Position.Absolute;
            _bg.style.left = 0f;
            _bg.style.right = 0f;
            _bg.style.top = 0f;
            _bg.style.bottom = 0f;
            if (_background != null)
            {
                _bg.style.backgroundImage = new StyleBackground(_background);
                _bg.style.backgroundRepeat = new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat);
            }

            root.Add(_bg);

            // ---- Title block ----------------------------------------------------
            var titleBlock = new VisualElement { pickingMode = PickingMode.Ignore };
            titleBlock.style.position = Position.Absolute;
            titleBlock.style.top = Length.Percent(12f);
            titleBlock.style.left = 0f;
            titleBlock.style.right = 0f;
            titleBlock.style.alignItems = Align.Center;

            var title = new Label(_gameTitle);
            title.AddToClassList("title");
            title.style.fontSize = 68f;
            titleBlock.Add(title);

            var divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.AddToClassList("divider");
            divider.style.width = 420f;
            divider.style.marginTop = 6f;
            divider.style.marginBottom = 8f;
            titleBlock.Add(divider);

            if (!string.IsNullOrEmpty(_subtitle))
            {
                var sub = new Label(_subtitle);
                sub.AddToClassList("subtitle");
                titleBlock.Add(sub);
            }

            root.Add(titleBlock);

            // ---- Menu -----------------------------------------------------------
            var menu = new VisualElement();
            menu.style.position = Position.Absolute;
            menu.style.bottom = Length.Percent(14f);
            menu.style.left = 0f;
            menu.style.right = 0f;
            menu.style.alignItems = Align.Center;

            menu.Add(MenuButton("New Game", OnNewGame, enabled: true));
            menu.Add(MenuButton("Continue", OnContinue, enabled: SaveSystem.HasAnySave));
            menu.Add(MenuButton("Options", OnOptions, enabled: true));

            root.Add(menu);

            // ---- Options overlay (hidden until opened) --------------------------
            BuildOptions(root);

            // ---- Continue → save-slot menu ---------------------------------------
            BuildSaveMenu(root);
        }

        // ---------------------------------------------------------------- Save menu

        // Continue ▸ the shared save-slot menu (built into _saveMenuBox on open), sitting
        // fullscreen over the menu.
        private void BuildSaveMenu(VisualElement root)
        {
            _saveMenuPanel = new VisualElement();
            _saveMenuPanel.style.position = Position.Absolute;
            _saveMenuPanel.style.left = 0f;
            _saveMenuPanel.style.right = 0f;
            _saveMenuPanel.style.top = 0f;
            _saveMenuPanel.style.bottom = 0f;
            _saveMenuPanel.style.alignItems = Align.Center;
            _saveMenuPanel.style.justifyContent = Justify.Center;
            _saveMenuPanel.style.backgroundColor = WithAlpha(Palette.Charcoal, 0.9f);
            _saveMenuPanel.style.display = DisplayStyle.None;

            _saveMenuBox = new VisualElement();
            _saveMenuBox.AddToClassList("panel");
            _saveMenuBox.style.maxWidth = 640f;
            _saveMenuPanel.Add(_saveMenuBox);

            root.Add(_saveMenuPanel);
        }

        /// <summary>Continue ▸ the shared save-slot menu in Load mode. Picking a slot loads
        /// it and heads to the world map; Back just closes the menu.</summary>
        private void OnContinue()
        {
            if (_saveMenuPanel == null || _saveMenuBox == null)
            {
                return;
            }

            SaveSlotsView.Build(_saveMenuBox, SaveSlotsView.Mode.Load, LoadIntoWorld, CloseSaveMenu);
            _saveMenuPanel.style.display = DisplayStyle.Flex;
        }

        private void CloseSaveMenu()
        {
            if (_saveMenuPanel != null)
            {
                _saveMenuPanel.style.display = DisplayStyle.None;
            }
        }

        private void LoadIntoWorld(string _)
        {
            CloseSaveMenu();
            if (SceneLoader.Instance == null)
            {
                Debug.LogError("[TitleScreen] No SceneLoader — add it to _Managers.");
                return;
            }

            GameStateManager.Instance?.Transition(new Core.States.ExplorationState());
            SceneLoader.Instance.LoadScene(_worldMapScene);
        }

        // ---------------------------------------------------------------- Options

        private void BuildOptions(VisualElement root)
        {
            _optionsPanel = new VisualElement();
            _optionsPanel.style.position = Position.Absolute;
            _optionsPanel.style.left = 0f;
            _optionsPanel.style.right = 0f;
            _optionsPanel.style.top = 0f;
            _optionsPanel.style.bottom = 0f;
            _optionsPanel.style.alignItems = Align.Center;
            _optionsPanel.style.justifyContent = Justify.Center;
            _optionsPanel.style.backgroundColor = WithAlpha(Palette.Charcoal, 0.9f);
            _optionsPanel.style.display = DisplayStyle.None;

            var panel = new VisualElement();
            panel.AddToClassList("panel");
            panel.style.width = 400f;
            panel.style.alignItems = Align.Center;

            // The shared settings palette; Back closes it.
            SettingsView.Build(panel, OnCloseOptions);

            _optionsPanel.Add(panel);
            root.Add(_optionsPanel);
        }

        // ---------------------------------------------------------------- Actions

        private void OnNewGame()
        {
            if (SceneLoader.Instance == null)
            {
                Debug.LogError("[TitleScreen] No SceneLoader in the scene — add it to _Managers.");
                return;
            }

            // Fresh game: reset the party and head to the world map.
            PartyState state = PartyState.Instance != null
                ? PartyState.Instance
                : PartyState.EnsureExists();

            state.NewGame();

            GameStateManager.Instance?.Transition(new Core.States.ExplorationState());
            SceneLoader.Instance.LoadScene(_worldMapScene);
        }

        private void OnOptions()
        {
            if (_optionsPanel != null)
            {
                _optionsPanel.style.display = DisplayStyle.Flex;
            }
        }

        private void OnCloseOptions()
        {
            if (_optionsPanel != null)
            {
                _optionsPanel.style.display = DisplayStyle.None;
            }
        }

        // ---------------------------------------------------------------- Helpers

        private static Button MenuButton(string text, Action onClick, bool enabled)
        {
            var button = new Button(onClick)
            {
                text = text,
            };
            button.AddToClassList("ghost-btn");
            button.SetEnabled(enabled);
            button.style.marginBottom = 6f;
            button.style.paddingTop = 8f;
            button.style.paddingBottom = 8f;
            button.style.fontSize = 20f;
            return button;
        }

        private static Color WithAlpha(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }
    }
}
