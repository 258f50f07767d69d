/*
 * Shows one floating text panel on a screen-space overlay canvas that is built on the first Show
 * and reused afterwards. Show records the caller as owner, sets the text, lets layout size the
 * panel, then places it beside a screen point and keeps it on screen. Hide only closes the panel
 * when the same owner calls it, so an old owner's Hide leaves a newer tooltip visible.
 */
using UnityEngine;
using TMPro;

namespace Phalanx.Units
{
    /// <summary>Single shared tooltip above the HUD. The overlay canvas is built lazily on first use.</summary>
    public static class StatusTooltip
    {
        const float Width = 240f;
        /// <summary>
        /// _owner is compared by reference in Hide; _label doubles as the built flag.
        /// </summary>
        static Canvas _canvas; static RectTransform _panel; static TextMeshProUGUI _label; static object _owner;

        public static void Show(object owner, string text, Vector2 screenPos)
        {
            EnsureBuilt();
            _owner = owner;
            _label.text = text;
            _canvas.gameObject.SetActive(true);
            // Forces the layout pass so the fitted height matches the new text before the rect is
            // read; without it the previous text's size would be used.
            Canvas.ForceUpdateCanvases();
            float w = _panel.rect.width, h = _panel.rect.height;
            // The pivot is top-left, so (x, y) is the panel's top-left corner, 16 pixels right of
            // and below the point.
            float x = screenPos.x + 16f, y = screenPos.y - 16f;
            // Example: screen 1920 wide, point x 1800, width 240: 1816 + 240 > 1920, so x = 1800 -
            // 16 - 240 = 1544.
            if (x + w > Screen.width)  x = screenPos.x - 16f - w;   // flip if it would clip the right edge
            // This puts the bottom edge 4 pixels above the screen bottom.
            if (y - h < 0)             y = h + 4f;                  // lift if it would clip the bottom
            if (y > Screen.height)     y = Screen.height - 4f;
            _panel.anchoredPosition = new Vector2(x, y);
        }

        public static void Hide(object owner)
        {
            if (_owner != owner) return;
            _owner = null;
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        static void EnsureBuilt()
        {
            // _label is assigned late in the build, so its presence means the canvas and panel
            // already exist.
            if (_label != null) return;
            var go = new GameObject("StatusTooltipCanvas");
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sort order draws it above overlay canvases with a lower order.
            _canvas.sortingOrder = 32000;
            go.AddComponent<UnityEngine.UI.CanvasScaler>();

            var pgo = new GameObject("Panel", typeof(RectTransform));
            _panel = (RectTransform)pgo.transform;
            _panel.SetParent(go.transform, false);
            // Anchors at the bottom-left corner, so anchoredPosition is measured from there in the
            // same direction as screenPos.
            _panel.anchorMin = _panel.anchorMax = new Vector2(0, 0);
            _panel.pivot = new Vector2(0, 1);
            // The height of 0 is replaced by the fitter's preferred height.
            _panel.sizeDelta = new Vector2(Width, 0);
            var bg = pgo.AddComponent<UnityEngine.UI.Image>();
            bg.color = new Color(0.05f, 0.06f, 0.09f, 0.97f);
            bg.raycastTarget = false;
            var layout = pgo.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 6, 6);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            var fit = pgo.AddComponent<UnityEngine.UI.ContentSizeFitter>();
            fit.horizontalFit = UnityEngine.UI.ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;

            var lgo = new GameObject("Label", typeof(RectTransform));
            _label = lgo.AddComponent<TextMeshProUGUI>();
            _label.transform.SetParent(_panel, false);
            _label.fontSize = 15f;
            _label.color = new Color(0.85f, 0.70f, 0.42f);
            _label.alignment = TextAlignmentOptions.TopLeft;
            _label.textWrappingMode = TextWrappingModes.Normal;  // wraps within the panel width
            _label.raycastTarget = false;
            if (TMP_Settings.defaultFontAsset != null) _label.font = TMP_Settings.defaultFontAsset;
        }
    }
}
