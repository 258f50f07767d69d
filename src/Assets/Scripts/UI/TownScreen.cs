/*
 * Builds the town interior entirely in code on the UIDocument beside it: a charcoal root, covered
 * by the sprite when one is set, with a fixed-width card on the right holding the town name, the
 * greeting and one swappable content area. ShowMenu clears that area and fills it for the chosen
 * View, so Root lists Buy, Sell, Hire and Leave, and each other view shows a header, a note and a
 * Back button. Update rebuilds the tree whenever the document's root has no children, and Escape
 * returns from any sub-view to Root. Leave asks the SceneLoader singleton to load the world-map
 * scene by name.
 */
using Phalanx.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// The town interior scene: a background image blown up to cover the screen, and a
    /// small floating menu card near the top-right — Buy / Sell / Hire / Leave.
    ///
    /// Built on Start; Leave goes back to the world map.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class TownScreen : MonoBehaviour
    {
        /// <summary>
        /// Shown as the card's header at size 22.
        /// </summary>
        [SerializeField]
        private string _townName = "Valewood";

        /// <summary>
        /// Passed unchanged to SceneLoader.LoadScene, so it must match the scene's name exactly.
        /// </summary>
        [SerializeField]
        private string _worldMapScene = "WorldMap";

        [SerializeField]
        [TextArea]
        private string _greeting = "Welcome, traveler. What'll it be?";

        [SerializeField]
        private StyleSheet _styleSheet;

        // The interior artwork, drawn as a cover-fill background.
        [SerializeField]
        private Sprite _shopImage;

        /// <summary>
        /// Which content the card shows; the current value lives in _view, so a rebuild restores
        /// the same view.
        /// </summary>
        private enum View
        {
            Root,
            Buy,
            Sell,
            Hire,
        }

        private UIDocument _doc;
        private VisualElement _menuContent;
        /// <summary>
        /// Starts as Root because Root is the first member and so the enum's zero value, which
        /// makes the first Build show the main menu.
        /// </summary>
        private View _view;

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
            // Rebuild if the document lost its visual tree (script reload, scene change).
            if (_doc != null && _doc.rootVisualElement != null && _doc.rootVisualElement.childCount == 0)
            {
                // Update does not return after rebuilding, so Escape is still handled in the same
                // frame.
                Build();
            }

            // Keyboard.current is null when no keyboard is present, so the key check is skipped
            // then.
            var kb = Keyboard.current;
            // On Root, Escape does nothing; from Buy, Sell or Hire it goes back to Root.
            if (kb != null && kb.escapeKey.wasPressedThisFrame && _view != View.Root)
            {
                ShowMenu(View.Root);
            }
        }

        private void Build()
        {
            var root = _doc.rootVisualElement;
            // Clearing first keeps repeated Build calls from stacking a second card on the root.
            root.Clear();
            UITheme.Apply(root);
            if (_styleSheet != null)
            {
                // Build can run more than once on the same root, and this check keeps the sheet
                // from being added twice.
                if (!root.styleSheets.Contains(_styleSheet))
                {
                    root.styleSheets.Add(_styleSheet);
                }
            }

            root.style.flexGrow = 1f;
            root.style.backgroundColor = WithAlpha(Palette.Charcoal, 1f); // backup if the image is missing

            // Cover-fill the screen with the interior artwork.
            if (_shopImage != null)
            {
                root.style.backgroundImage = new StyleBackground(_shopImage);
                root.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
            }

            // ---- Menu card: floating near the top-right of the interior --------
            var card = new VisualElement();
            card.style.position = Position.Absolute;
            card.style.right = 56f;
            // A percentage of the root's height, so the card stays at the same relative height on
            // any screen size.
            card.style.top = Length.Percent(30f);
            card.style.width = 260f;
            PanelBg.Feather(card);
            card.style.paddingTop = 18f;
            card.style.paddingBottom = 18f;
            card.style.paddingLeft = 20f;
            card.style.paddingRight = 20f;

            card.Add(Header(_townName, 22));

            var greet = new Label(_greeting);
            greet.AddToClassList("label");
            greet.style.fontSize = 13f;
            greet.style.whiteSpace = WhiteSpace.Normal;
            greet.style.marginTop = 4f;
            greet.style.marginBottom = 14f;
            card.Add(greet);

            _menuContent = new VisualElement();
            card.Add(_menuContent);

            root.Add(card);

            // Shows the stored view, so a rebuild while in Sell comes back showing Sell rather
            // than Root.
            ShowMenu(_view);
        }

        private void ShowMenu(View view)
        {
            // The view is stored before the null check, so a call made before Build still decides
            // what Build shows later.
            _view = view;
            if (_menuContent == null)
            {
                return;
            }

            // Removes the previous view's buttons and labels before the new ones are added.
            _menuContent.Clear();
            switch (view)
            {
                case View.Root:
                    _menuContent.Add(MenuButton("Buy", () => ShowMenu(View.Buy)));
                    _menuContent.Add(MenuButton("Sell", () => ShowMenu(View.Sell)));
                    _menuContent.Add(MenuButton("Hire", () => ShowMenu(View.Hire)));
                    _menuContent.Add(MenuButton("Leave", OnBackToMap));
                    break;

                case View.Buy:
                    BuildSub("Buy", "The shelves are bare for now — shop stock comes with the item system.");
                    break;

                case View.Sell:
                    BuildSub("Sell", "Nothing to sell yet — needs the player inventory.");
                    break;

                case View.Hire:
                    BuildSub("Hire", "No recruits available — the roster hangs off the party system.");
                    break;
            }
        }

        /// <summary>
        /// Only appends to _menuContent, so it relies on ShowMenu having cleared it first.
        /// </summary>
        private void BuildSub(string header, string note)
        {
            _menuContent.Add(Header(header, 22));

            var label = new Label(note);
            label.AddToClassList("label");
            label.style.fontSize = 14f;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.marginTop = 8f;
            label.style.marginBottom = 16f;
            _menuContent.Add(label);

            _menuContent.Add(MenuButton("Back", () => ShowMenu(View.Root)));
        }

        private void OnBackToMap()
        {
            // Without a SceneLoader the error is logged and the player stays in town.
            if (SceneLoader.Instance == null)
            {
                Debug.LogError("[TownScreen] No SceneLoader — add a persistent _Managers.");
                return;
            }

            SceneLoader.Instance.LoadScene(_worldMapScene);
        }

        // ---------------------------------------------------------------- Helpers

        private static Label Header(string text, int size)
        {
            var label = new Label(text);
            label.AddToClassList("label-bold");
            label.style.fontSize = size;
            return label;
        }

        private static Button MenuButton(string text, System.Action onClick)
        {
            var button = new Button(onClick)
            {
                text = text,
            };
            // Stretches each button to the card's inner width, 260 minus 40 of padding.
            button.style.width = Length.Percent(100f);
            button.style.marginBottom = 8f;
            button.style.paddingTop = 10f;
            button.style.paddingBottom = 10f;
            button.style.fontSize = 16f;
            return button;
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces only its alpha.
        /// </summary>
        private static Color WithAlpha(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }
    }
}
