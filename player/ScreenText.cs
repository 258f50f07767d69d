using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Phalanx.Grid;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.Player
{
    /// <summary>
    /// The screen as text: the visible UI Toolkit documents (topmost last), a row of elements
    /// on one line, buttons as [text], then the battlefield (units and lit tiles) when there is a
    /// grid, then the IMGUI labels drawn this frame.
    /// </summary>
    public static class ScreenText
    {
        public static List<string> Lines()
        {
            var lines = new List<string> { $"== {Engine.ActiveScene} ==" };
            foreach (UIDocument doc in UIToolkitHost.Documents)
                Walk(doc.rootVisualElement, lines);
            Battlefield(lines);
            foreach (var (_, text) in GUIHost.Labels)
                if (!string.IsNullOrWhiteSpace(text)) lines.Add("(gui) " + Plain(text));
            return lines;
        }

        /// <summary>The visible element a click on TEXT means: a button with that text, else an
        /// element of that name, else a text (the click bubbles to its owner); topmost document first,
        /// or with <paramref name="nth"/> &gt; 0 the nth such match in show's order. The text of a row
        /// holding one toggle or slider stands for that control.</summary>
        public static VisualElement Find(string text, int nth = 0)
        {
            var all = new List<VisualElement>();
            foreach (UIDocument doc in nth > 0 ? UIToolkitHost.Documents : UIToolkitHost.Documents.Reverse())
                Collect(doc.rootVisualElement, all);
            bool Same(string s) => s != null && string.Equals(Plain(s), text, StringComparison.OrdinalIgnoreCase);
            Func<VisualElement, bool>[] kinds =
            {
                e => e is Button b && Same(b.text),
                e => Same(e.name),
                e => e is Toggle t && Same(t.label),
                e => e is TextElement t && Same(t.text)
            };
            VisualElement hit = kinds.Select(k => all.Where(k).ToList()).FirstOrDefault(l => l.Count > 0)?.ElementAtOrDefault(Math.Max(nth, 1) - 1);
            var controls = hit is Label ? hit.parent?.Children().Where(c => c is Toggle || c is Slider).ToList() : null;
            return controls?.Count == 1 ? controls[0] : hit;
        }

        /// <summary>From the game's objects: a line per unit on the grid (name, faction, tile, facing,
        /// HP, down or dead), then the highlighted tiles by kind.</summary>
        private static void Battlefield(List<string> lines)
        {
            GridSystem grid = GridSystem.Instance;
            if (grid == null) return;
            var units = new List<Unit>();
            var lit = new SortedDictionary<TileHighlight, List<string>>();
            for (int y = 0; y < grid.Depth; y++)
                for (int x = 0; x < grid.Width; x++)
                {
                    Tile tile = grid.GetTile(new Vector2Int(x, y));
                    if (tile == null) continue;
                    foreach (var u in new[] { tile.Occupant, tile.Corpse })
                        if (u is Unit unit && unit != null && !units.Contains(unit)) units.Add(unit);
                    if (tile.Highlight == TileHighlight.None) continue;
                    if (!lit.ContainsKey(tile.Highlight)) lit[tile.Highlight] = new List<string>();
                    lit[tile.Highlight].Add($"({x},{y})");
                }
            foreach (Unit u in units)
            {
                var r = u.State.Resources;
                lines.Add($"(unit) {u.UnitName}  {u.Faction}  ({u.GridCoord.x},{u.GridCoord.y})  facing {u.State.Position.Facing}  HP {r.CurrentHP}/{r.MaxHP}"
                    + (r.IsDead ? "  dead" : r.IsDown ? "  down" : ""));
            }
            foreach (var kind in lit)
                lines.Add($"(tiles) {kind.Key}: {string.Join(" ", kind.Value)}");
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
