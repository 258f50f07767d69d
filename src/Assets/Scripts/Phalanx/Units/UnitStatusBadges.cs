/*
 * Builds a world-space canvas above a unit that shows one card for each active data-driven status
 * effect. Each card has a glow colored by polarity, an icon, and corner badges for turns left,
 * saves left on "down", or stacks. Bind must run first: it creates the canvas and row and hides
 * them, and LateUpdate does nothing until then. Each frame LateUpdate hashes the effect list and
 * rebuilds the cards only when the hash changes. It then shows the canvas only while it has cards,
 * turns it to face the main camera, and tests the pointer against the card rects to drive
 * StatusTooltip.
 */
using System.Collections.Generic;
using Phalanx.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Phalanx.Units
{
    public class UnitStatusBadges : MonoBehaviour
    {
        /// <summary>
        /// Local offset above the unit's pivot; as a localPosition it is scaled by the unit's own
        /// scale.
        /// </summary>
        [SerializeField] private float _height = 2.4f;
        /// <summary>
        /// World units per canvas pixel once the unit's scale is divided out, so an 80px card is
        /// about 0.36 world units wide.
        /// </summary>
        [SerializeField] private float _worldScale = 0.0045f;
        /// <summary>
        /// Side of a card in canvas pixels; the glow, badge, badge text and badge offsets are all
        /// fractions of it.
        /// </summary>
        [SerializeField] private float _cardPx = 80f;
        [SerializeField] private float _spacingPx = 10f;

        // Colored behind-the-icon light, loaded lazily from Resources ("StatusGlow").
        public static Sprite GlowSprite
        {
            // The Unity null check means a failed Load returns null and is retried on every access
            // until the sprite exists.
            get
            {
                if (_glow == null) return _glow = Resources.Load<Sprite>("StatusGlow");
                return _glow;
            }
            set => _glow = value;
        }
        // Buff/debuff light colors.
        public static readonly Color BuffGlow = new Color(0.32f, 0.58f, 1f, 0.85f);
        public static readonly Color DebuffGlow = new Color(1f, 0.32f, 0.3f, 0.85f);
        private static readonly Color NeutralGlow = new Color(1f, 1f, 1f, 0.85f);
        private static readonly Color BadgeBg = new Color(0.82f, 0.12f, 0.12f, 1f);

        // Cached StatusGlow sprite, shared across units.
        private static Sprite _glow;

        // Hover-tooltip hit targets: each card's rect paired with its tooltip text.
        private readonly List<(RectTransform, string)> _cards = new List<(RectTransform, string)>();

        /// <summary>
        /// Starts at -1 so the first LateUpdate rebuilds whenever the first hash differs from it.
        /// </summary>
        private int _sig = -1;
        private Unit _unit;
        private Canvas _canvas;
        private Transform _billboard;
        private RectTransform _row;

        public void Bind(Unit unit)
        {
            _unit = unit;

            var go = new GameObject("StatusBadges");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * _height;

            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.WorldSpace;
            _canvas.worldCamera = Camera.main;

            // Pixel-size the panel, then compensate the unit's own scale so the
            // icons keep a constant world size.
            var canvasRt = (RectTransform)_canvas.transform;
            // Fixed 800×160 pixel panel; the row is centred inside it.
            canvasRt.sizeDelta = new Vector2(800f, 160f);
            // Only the x scale is read, and the floor prevents a divide by zero; for a unit scaled
            // 2, 0.0045 / 2 = 0.00225 restores 0.0045 in world space.
            float baseScale = Mathf.Max(0.0001f, transform.localScale.x);
            canvasRt.localScale = Vector3.one * (_worldScale / baseScale);

            _billboard = go.transform;

            var rowGo = new GameObject("Row", typeof(RectTransform));
            rowGo.transform.SetParent(go.transform, false);
            _row = (RectTransform)rowGo.transform;
            // Centre pivot and anchors keep the row centred while the ContentSizeFitter widens it.
            _row.pivot = _row.anchorMin = _row.anchorMax = new Vector2(0.5f, 0.5f);
            _row.anchoredPosition = Vector2.zero;

            var layout = rowGo.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = _spacingPx;
            layout.childAlignment = TextAnchor.MiddleCenter;
            // Children are not resized, so each card keeps its _cardPx sizeDelta.
            layout.childControlWidth = layout.childControlHeight = false;
            rowGo.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Hidden until LateUpdate finds at least one card.
            go.SetActive(false);
        }

        private void LateUpdate()
        {
            if (_unit == null || _row == null) return;

            int sig = Signature();
            if (sig != _sig)
            {
                Rebuild();
                _sig = sig;
            }

            bool any = _row.childCount > 0;
            // The active state is written only when it changes.
            if (_billboard.gameObject.activeSelf != any) _billboard.gameObject.SetActive(any);

            var cam = Camera.main;
            if (any && cam != null)
            {
                // Follows a change of the main camera so screen-point tests use the right camera.
                if (_canvas.worldCamera != cam) _canvas.worldCamera = cam;
                // Copying the camera rotation keeps the canvas plane parallel to the view.
                _billboard.rotation = cam.transform.rotation;
                HoverTooltip(cam);
            }
            else
            {
                // Hidden or camera-less panels release any tooltip they own.
                StatusTooltip.Hide(this);
            }
        }

        // Shows the panel tooltip when the pointer rests on a status card. The UI event
        // system doesn't reach these world-space cards, so the signal is a plain rect
        // test against the registered cards.
        private void HoverTooltip(Camera cam)
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                StatusTooltip.Hide(this); // no mouse (gamepad-only) → no hover
                return;
            }
            var p = mouse.position.ReadValue();
            // The first card containing the point wins, in effect order.
            foreach (var (rt, text) in _cards)
            {
                if (rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, p, cam))
                {
                    StatusTooltip.Show(this, text, p);
                    return;
                }
            }
            StatusTooltip.Hide(this);
        }

        /// <summary>
        /// Prevents a disabled panel from leaving its tooltip on screen.
        /// </summary>
        private void OnDisable() => StatusTooltip.Hide(this);

        // Hashes each displayed effect's id, remaining turns and stacks.
        private int Signature()
        {
            // Effects that are not DataStatusEffect, or have no So, are skipped here and in
            // Rebuild alike. For one effect with id hash h, 3 turns and 1 stack: 17*31 + h + 21 +
            // 101 = 649 + h.
            int sig = 17;
            foreach (var e in _unit.State.StatusEffects.ActiveEffects)
            {
                if (e is DataStatusEffect d && d.So != null)
                    sig = sig * 31 + (d.So.Id?.GetHashCode() ?? 0) + d.RemainingDuration * 7 + d.Stacks * 101;
            }
            // The Down corner label reads live recovery-save state — without this in the
            // signature the 3 → 2 → 1 text never invalidates.
            sig = sig * 31 + _unit.State.Resources.RecoveryFails;
            return sig;
        }

        private void Rebuild()
        {
            // Walks backwards so the indices stay valid; Destroy takes effect at the end of the
            // frame.
            for (int i = _row.childCount - 1; i >= 0; i--)
                Destroy(_row.GetChild(i).gameObject);
            // Cleared with the cards so each tooltip pairs with a live rect.
            _cards.Clear();

            foreach (var e in _unit.State.StatusEffects.ActiveEffects)
            {
                if (e is DataStatusEffect d && d.So != null)
                    AddCard(d.So, d.RemainingDuration, d.Stacks);
            }
        }

        private string Tip(StatusEffectSO so, int turns, int stacks)
        {
            string line = so.DisplayName;
            // Saves left is clamped at 0; with a maximum of 3 and 1 fail it reads "2 saves left".
            // Turns of 0 add nothing.
            if (so.Id == "down") line = $"{so.DisplayName} — {Mathf.Max(0, ResourceLayer.MaxRecoveryFails - _unit.State.Resources.RecoveryFails)} saves left";
            else if (turns > 0) line += $" — {turns} turn{(turns == 1 ? "" : "s")}";
            else if (turns < 0) line += " — permanent";
            // Stacks of 1 or fewer are not shown.
            if (stacks > 1) line += $"  ×{stacks}";
            if (!string.IsNullOrEmpty(so.Description)) line += "\n" + so.Description;
            return line;
        }

        private void AddCard(StatusEffectSO so, int turns, int stacks)
        {
            // The card rect is the hover hit target for its tooltip.
            var card = NewRect(_row, so.DisplayName, _cardPx);
            _cards.Add((card, Tip(so, turns, stacks)));

            // Behind-the-icon light, colored by polarity (skipped if no glow sprite
            // is available).
            if (GlowSprite != null)
            {
                // Added before the icon, so it draws behind it; 1.6 × 80 gives 128px, larger than
                // the card.
                var glow = NewImage(card, "Glow", _cardPx * 1.6f);
                glow.sprite = GlowSprite;
                glow.color = so.Polarity switch
                {
                    StatusPolarity.Buff => BuffGlow,
                    StatusPolarity.Debuff => DebuffGlow,
                    _ => NeutralGlow,
                };
            }

            var icon = NewImage(card, "Icon", _cardPx);
            icon.sprite = so.Icon;
            // A missing icon leaves a faint white square at 25% alpha as a placeholder.
            icon.color = so.Icon != null ? Color.white : new Color(1f, 1f, 1f, 0.25f);

            // Top-right badge, offset 32px from the card centre at 80px; "down" shows saves
            // instead of turns, and stacks go top-left.
            if (so.Id == "down") CornerBadge(card, Mathf.Max(0, ResourceLayer.MaxRecoveryFails - _unit.State.Resources.RecoveryFails).ToString(), new Vector2(_cardPx * 0.4f, _cardPx * 0.4f));
            else if (turns > 0) CornerBadge(card, turns.ToString(), new Vector2(_cardPx * 0.4f, _cardPx * 0.4f));
            if (stacks > 1) CornerBadge(card, "x" + stacks, new Vector2(-_cardPx * 0.4f, _cardPx * 0.4f));
        }

        private void CornerBadge(RectTransform card, string text, Vector2 anchoredPos)
        {
            // A 40px red square at 80px, holding text at a font size of 27.2.
            var bg = NewImage(card, "Badge", _cardPx * 0.5f);
            bg.color = BadgeBg;
            bg.rectTransform.anchoredPosition = anchoredPos;

            var goT = new GameObject("N", typeof(RectTransform));
            var t = goT.AddComponent<TextMeshProUGUI>();
            // Parenting with worldPositionStays false keeps the text centred in the badge.
            t.transform.SetParent(bg.transform, false);
            ((RectTransform)t.transform).sizeDelta = new Vector2(_cardPx * 0.5f, _cardPx * 0.5f);
            t.text = text;
            t.alignment = TextAlignmentOptions.Center;
            t.fontSize = _cardPx * 0.34f;
            t.color = Color.white;
            // The font is assigned only when a default TMP font is configured.
            if (TMP_Settings.defaultFontAsset != null) t.font = TMP_Settings.defaultFontAsset;
        }

        private static RectTransform NewRect(Transform parent, string name, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(size, size);
            return rt;
        }

        private static Image NewImage(Transform parent, string name, float size)
        {
            var img = NewRect(parent, name, size).gameObject.AddComponent<Image>();
            // Hover relies on the rect test in HoverTooltip, so the images don't need to take
            // raycasts.
            img.raycastTarget = false;
            return img;
        }
    }
}
