/*
 * Fills a given UI Toolkit container with a settings screen whose controls read and write static
 * GameSettings properties. Build adds headings and then rows made by helper factories. Each row
 * gets a getter, which is read when the row is built (and by segmented rows again after every
 * click), and a setter, which is called on each change. All rows share the Row layout and take
 * their colours from Palette. The Back button does nothing but invoke the supplied callback.
 */
using System;
using Phalanx.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    public static class SettingsView
    {
        public static void Build(VisualElement box, Action onBack)
        {
            // A null container makes Build a no-op, so the caller gets no controls and no error.
            if (box == null)
                return;

            var heading = new Label("Settings");
            heading.AddToClassList("heading");
            heading.style.fontSize = 24;
            heading.style.marginBottom = 12;
            box.Add(heading);

            box.Add(SectionLabel("Audio"));
            // The lambdas go straight to the static properties, so each control writes
            // GameSettings immediately and holds no copy of its own.
            box.Add(SliderRow("Master", () => GameSettings.MasterVolume, v => GameSettings.MasterVolume = v));
            box.Add(SliderRow("Music", () => GameSettings.MusicVolume, v => GameSettings.MusicVolume = v));
            box.Add(SliderRow("SFX", () => GameSettings.SfxVolume, v => GameSettings.SfxVolume = v));

            box.Add(SectionLabel("Difficulty"));
            // A button's position is cast to and from the enum, so option i maps to the enum
            // member whose value is i. Reordering this array or the enum would mismatch them.
            box.Add(Segmented(new[] { "Easy", "Normal", "Hard" },
                () => (int)GameSettings.Tier, v => GameSettings.Tier = (GameSettings.DifficultyTier)v));

            box.Add(SectionLabel("Gameplay"));
            box.Add(ToggleRow("Autosave after battle", () => GameSettings.Autosave, v => GameSettings.Autosave = v));

            box.Add(SectionLabel("Graphics"));
            box.Add(Segmented(new[] { "Low", "Medium", "High" },
                () => (int)GameSettings.Quality, v => GameSettings.Quality = (GameSettings.GraphicsQuality)v));
            box.Add(ToggleRow("Fullscreen", () => GameSettings.Fullscreen, v => GameSettings.Fullscreen = v));
            box.Add(ToggleRow("VSync", () => GameSettings.VSync, v => GameSettings.VSync = v));

            // onBack may be null, and the null-conditional call then makes the button do nothing.
            var back = new Button(() => onBack?.Invoke()) { text = "Back" };
            back.AddToClassList("ghost-btn");
            back.style.marginTop = 14;
            back.style.paddingTop = 8; back.style.paddingBottom = 8;
            back.style.fontSize = 18;
            box.Add(back);
        }

        private static Label SectionLabel(string text)
        {
            var l = new Label(text);
            l.style.color = WithAlpha(Palette.Amber, 0.9f);
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.marginTop = 10;
            l.style.marginBottom = 4;
            l.style.alignSelf = Align.FlexStart;
            return l;
        }

        private static VisualElement SliderRow(string label, Func<float> get, Action<float> set)
        {
            var row = Row();
            var l = new Label(label);
            l.style.color = Palette.Tan;
            l.style.width = 80;
            row.Add(l);
            // The slider spans 0 to 1, and the label shows the value times 100 under the "0"
            // format. For example, 0.756 displays as "76%".
            var slider = new Slider(0f, 1f) { value = get() };
            slider.style.flexGrow = 1;
            row.Add(slider);
            var pct = new Label($"{get() * 100f:0}%");
            pct.style.color = WithAlpha(Palette.Tan, 0.8f);
            pct.style.width = 44;
            pct.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(pct);
            // The setting is written first and the label is then redrawn from the event value, so
            // the label tracks the slider rather than re-reading the setting.
            slider.RegisterValueChangedCallback(e =>
            {
                set(e.newValue);
                pct.text = $"{e.newValue * 100f:0}%";
            });
            return row;
        }

        private static VisualElement ToggleRow(string label, Func<bool> get, Action<bool> set)
        {
            var row = Row();
            var l = new Label(label);
            l.style.color = Palette.Tan;
            l.style.flexGrow = 1;
            row.Add(l);
            // The value is assigned before the callback is registered, so the initial value never
            // reaches set.
            var toggle = new Toggle { value = get() };
            toggle.RegisterValueChangedCallback(e => set(e.newValue));
            row.Add(toggle);
            return row;
        }

        private static VisualElement Segmented(string[] options, Func<int> get, Action<int> set)
        {
            var row = Row();
            var buttons = new Button[options.Length];
            // Refresh re-reads the getter instead of using the clicked index, so the highlight
            // shows whatever the setting holds after set.
            void Refresh()
            {
                int cur = get();
                for (int i = 0; i < buttons.Length; i++)
                    Style(buttons[i], i == cur);
            }

            for (int i = 0; i < options.Length; i++)
            {
                // C# for loops share one variable across iterations, so capturing i directly would
                // make every button call set(3) with three options. The copy gives each lambda its
                // own index.
                int idx = i;
                var b = new Button(() => { set(idx); Refresh(); }) { text = options[i] };
                b.style.flexGrow = 1;
                // This leaves gaps only between buttons: with three options, the right margins are
                // 4, 4 and 0.
                b.style.marginRight = i < options.Length - 1 ? 4 : 0;
                b.style.paddingTop = 6; b.style.paddingBottom = 6;
                buttons[i] = b;
                row.Add(b);
            }
            // This sets the initial highlight. If get() is outside 0 to Length-1, no button is
            // marked.
            Refresh();
            return row;
        }

        private static VisualElement Row() => new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center,
                marginBottom = 6,
                width = Length.Percent(100)
            }
        };

        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>
        /// A selected button gets an amber background with charcoal text, and any other gets a
        /// half-transparent dark brown background with tan text.
        /// </summary>
        private static void Style(Button b, bool on)
        {
            b.style.backgroundColor = on
                ? WithAlpha(Palette.Amber, 0.85f)
                : WithAlpha(Palette.DarkBrown, 0.5f);
            b.style.color = on ? Palette.Charcoal : Palette.Tan;
        }
    }
}
