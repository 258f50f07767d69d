using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.Player
{
    /// <summary>
    /// The screen as text: the visible UI Toolkit documents (topmost last), a row of elements
    /// on one line, buttons as [text], then the IMGUI labels drawn this frame.
    /// </summary>
    public static class ScreenText
    {
        public static List<string> Lines()
        {
            var lines = new List<string> { $"== {Engine.ActiveScene} ==" };
            foreach (UIDocument doc in UIToolkitHost.Documents)
                Walk(doc.rootVisualElement, lines);
            foreach (var (_, text) in GUIHost.Labels)
                if (!string.IsNullOrWhiteSpace(text)) lines.Add("(gui) " + Plain(text));
            return lines;
        }

        /// <summary>The visible element a click on TEXT means: a button with that text, else an
        /// element of that name, else a text (the click bubbles to its owner); topmost document first.</summary>
        public static VisualElement Find(string text)
        {
            var all = new List<VisualElement>();
            foreach (UIDocument doc in UIToolkitHost.Documents.Reverse())
                Collect(doc.rootVisualElement, all);
            bool Same(string s) => s != null && string.Equals(Plain(s), text, StringComparison.OrdinalIgnoreCase);
            return all.FirstOrDefault(e => e is Button b && Same(b.text))
                ?? all.FirstOrDefault(e => Same(e.name))
                ?? all.FirstOrDefault(e => e is Toggle t && Same(t.label))
                ?? all.FirstOrDefault(e => e is TextElement t && Same(t.text));
        }

        private static void Collect(VisualElement e, List<VisualElement> into)
        {
            if (!UIToolkitHost.IsDisplayed(e)) return;
            into.Add(e);
            foreach (VisualElement child in e.Children()) Collect(child, into);
        }

        // A row whose parts are one line each reads as one line; otherwise its parts stack.
        private static void Walk(VisualElement e, List<string> lines)
        {
            if (!UIToolkitHost.IsDisplayed(e)) return;
            string own = Describe(e);
            if (own != null) lines.Add(own);
            if (e is Button) return;
            FlexDirection dir = e.style.flexDirection.value;
            bool row = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            var parts = new List<List<string>>();
            foreach (VisualElement child in e.Children())
            {
                var part = new List<string>();
                Walk(child, part);
                if (part.Count > 0) parts.Add(part);
            }
            if (row && parts.Count > 1 && parts.All(p => p.Count == 1))
                lines.Add(string.Join("  ", parts.Select(p => p[0])));
            else
                foreach (var part in parts) lines.AddRange(part);
        }

        private static string Describe(VisualElement e)
        {
            switch (e)
            {
                case Button b:
                    return $"[{Plain(b.text)}]" + (b.enabledInHierarchy ? "" : " (disabled)");
                case Toggle t:
                    return $"[{(t.value ? "x" : " ")}] {t.label}";
                case Slider s:
                    return $"<{s.value:0.##}>";
                case TextField f:
                    return $"{f.label} \"{f.value}\"";
                case TextElement t when !string.IsNullOrWhiteSpace(t.text):
                    return Plain(t.text);
                default:
                    return null;
            }
        }

        /// <summary>Text without rich-text tags or line breaks.</summary>
        private static string Plain(string s) => Regex.Replace(Regex.Replace(s, "<[^>]*>", ""), @"\s*\n\s*", " ").Trim();
    }
}
