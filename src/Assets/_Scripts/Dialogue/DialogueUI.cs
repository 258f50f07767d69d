using System;
using UnityEngine;
using UnityEngine.UIElements;
using Phalanx.Core;

namespace Phalanx.Dialogue
{
    /// <summary>
    /// The dialogue box. Parchment panel (cross-hatched by UITheme.Apply) along the
    /// BOTTOM of the screen, with the frame's portrait on the left and the bouncing
    /// "more to say" marker bottom-right. Doesn't block the rest of the UI.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class DialogueUI : MonoBehaviour
    {
        [Tooltip("Optional sprite for the bouncing 'more to say' marker. Falls back to a ▼ glyph.")]
        [SerializeField] private Sprite _continueSprite;

        private VisualElement _box, _portrait, _continue;
        private VisualElement _band;
        private Label _speaker, _text;

        private void Build()
        {
            // Build runs on every show but only constructs once, because the guard keys on _band,
            // which is assigned as the last step.
            if (_band != null) return;
            var root = GetComponent<UIDocument>().rootVisualElement;
            // Not a full-screen blocker: don't swallow clicks on the grid/units.
            root.pickingMode = PickingMode.Ignore;
            UITheme.Apply(root);   // text/box come from the classes already applied to root
            Color armor = Palette.DarkBrown;

            // Where the dialogue appears: a bottom band. Change `bottom` (and the sizes
            // below) to move/size it; the box is horizontally centered by the align.
            var band = new VisualElement();
            band.style.position   = Position.Absolute;
            band.style.left       = 0; band.style.right = 0;
            band.style.bottom     = 24;
            band.style.alignItems = Align.Center;
            band.pickingMode      = PickingMode.Ignore;   // background areas don't block clicks
            root.Add(band);

            // Parchment box: cross-hatch + warm border, from UITheme. The frame image
            // is the PORTRAIT (left); the bouncing marker is the CONTINUE arrow (right).
            _box = new VisualElement();
            _box.style.flexDirection = FlexDirection.Row;
            // Width is capped at 900 px. On a 1920 px screen, 70% is 1344, so the box stays at
            // 900.
            _box.style.width        = Length.Percent(70);
            _box.style.maxWidth     = 900;
            _box.style.minHeight    = 84;
            _box.style.paddingLeft = 16; _box.style.paddingRight = 16;
            _box.style.paddingTop  = 8;  _box.style.paddingBottom = 12;
            // Every element in the tree ignores picking, so clicks pass through the whole dialogue
            // to the grid.
            _box.pickingMode       = PickingMode.Ignore;   // the dialogue box doesn't block clicks
            _box.AddToClassList("parchment-panel");
            band.Add(_box);

            _portrait = new VisualElement { pickingMode = PickingMode.Ignore };
            _portrait.style.width  = 96;
            _portrait.style.height = 96;
            _portrait.style.marginRight = 14;
            _portrait.style.backgroundColor = new Color(0, 0, 0, 0.18f);  // placeholder until art set
            _portrait.style.backgroundSize  = new BackgroundSize(BackgroundSizeType.Contain);
            SetBorder(_portrait, armor, 1, 4);   // armor ring keeps the old frame look
            _box.Add(_portrait);

            var textCol = new VisualElement { pickingMode = PickingMode.Ignore };
            textCol.style.flexGrow       = 1;
            textCol.style.justifyContent = Justify.FlexStart;   // speaker at the very top of the box
            _box.Add(textCol);

            _speaker = new Label { pickingMode = PickingMode.Ignore };
            _speaker.style.marginTop    = 0;      // override the label's default so the speaker sits at the top
            _speaker.style.marginBottom = 4;
            _speaker.AddToClassList("label-bold");   // same family as normal text, bolded
            _speaker.style.fontSize = 19;
            textCol.Add(_speaker);

            _text = new Label { pickingMode = PickingMode.Ignore };
            _text.style.whiteSpace = WhiteSpace.Normal;   // wrap long lines (multi-line reactions)
            _text.AddToClassList("label");
            textCol.Add(_text);

            // Bouncing "more to say" marker, bottom-right inside the box.
            _continue = new VisualElement { pickingMode = PickingMode.Ignore };
            _continue.style.position = Position.Absolute;
            _continue.style.right    = 12;
            _continue.style.bottom   = 8;
            _continue.style.width    = 22;
            _continue.style.height   = 22;
            _continue.style.alignItems = Align.Center;
            _continue.style.justifyContent = Justify.Center;
            if (_continueSprite != null)
            {
                _continue.style.backgroundImage = new StyleBackground(_continueSprite);
                _continue.style.backgroundSize  = new BackgroundSize(BackgroundSizeType.Contain);
            }
            else
            {
                var g = new Label("▼") { pickingMode = PickingMode.Ignore };
                g.style.fontSize = 16;
                g.style.color    = new Color(0.39f, 0.20f, 0.06f, 0.85f);   // dark brown
                _continue.Add(g);
            }
            // Runs every 16 ms, about 60 times a second. The bob is |sin(4t)|·5, which repeats
            // every π/4 ≈ 0.79 s and peaks at 5 px near t ≈ 0.39 s. A negative Y moves the marker
            // up, so it hops from its resting spot.
            _continue.schedule.Execute(() => {
                float bob = Mathf.Abs(Mathf.Sin(Time.time * 4f)) * 5f;   // ~0–5px
                _continue.style.translate = new StyleTranslate(new Translate(new Length(0), new Length(-bob)));
            }).Every(16);
            _box.Add(_continue);

            band.style.display = DisplayStyle.None;   // hidden until the event arrives
            // Assigned only after the whole tree exists, so OnHide and the guard above never see a
            // half-built box.
            _band = band;
        }

        private void OnEnable()
        {
            EventBus.Subscribe<DialogueShowEvent>(OnShow);
            EventBus.Subscribe<DialogueHideEvent>(OnHide);
        }
        /// <summary>
        /// After unsubscribing, the built box keeps whatever visibility it had last.
        /// </summary>
        private void OnDisable()
        {
            EventBus.Unsubscribe<DialogueShowEvent>(OnShow);
            EventBus.Unsubscribe<DialogueHideEvent>(OnHide);
        }

        /// <summary>
        /// Every field is rewritten on each show, so italics, opacity, portrait or a hidden speaker
        /// from the previous line never carry over.
        /// </summary>
        private void OnShow(DialogueShowEvent e)
        {
            Build();
            // A null or empty speaker becomes "" and the label collapses, so the text line sits at
            // the top of the column.
            _speaker.text              = string.IsNullOrEmpty(e.Speaker) ? "" : e.Speaker;
            _speaker.style.display     = string.IsNullOrEmpty(e.Speaker) ? DisplayStyle.None : DisplayStyle.Flex;
            _text.text                 = e.Text;
            _text.style.unityFontStyleAndWeight = e.Roleplay ? FontStyle.Italic : FontStyle.Normal;
            _text.style.opacity        = e.Roleplay ? 0.88f : 1f;   // slightly fainter in roleplay
            if (e.Portrait != null) {
                _portrait.style.backgroundImage = new StyleBackground(e.Portrait);
                _portrait.style.display = DisplayStyle.Flex;
            } else {
                _portrait.style.display = DisplayStyle.None;   // no portrait slot for un-named lines
            }
            _band.style.display        = DisplayStyle.Flex;
        }
        /// <summary>
        /// Before the first show nothing is built yet, so a hide is a no-op.
        /// </summary>
        private void OnHide(DialogueHideEvent _)
        { if (_band != null) _band.style.display = DisplayStyle.None; }

        // All four sides + corners at once.
        private static void SetBorder(VisualElement e, Color c, float w, float radius)
        {
            // The chained assignment gives all four sides the same value.
            e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = w;
            e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = c;
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius =
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = radius;
        }
    }
}
