using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.Core
{
    /// <summary>
    /// The shared UI theme: attaches the theme style sheet (Resources/UI/Theme — the
    /// shared classes panel, ghost-btn, title, subtitle, divider, heading, label,
    /// label-bold, parchment-panel, combat-panel) and the base text colour to a
    /// document root. Idempotent: screens call it on every (re)build.
    /// </summary>
    public static class UITheme
    {
        private static StyleSheet _sheet;

        public static void Apply(VisualElement root)
        {
            if (root == null) return;
            if (_sheet == null) _sheet = Resources.Load<StyleSheet>("UI/Theme");
            if (_sheet != null && !root.styleSheets.Contains(_sheet)) root.styleSheets.Add(_sheet);
            root.style.color = Palette.Tan;
        }
    }
}
