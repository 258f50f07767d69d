// Stand-in for Unity UI Toolkit: StyleSheet (USS rules, only display and visibility take effect) and the USS declaration parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A USS style sheet. Added to an element's styleSheets, its rules apply to the element and its descendants.
    /// The stand-in keeps rules with type, .class and #name selectors (and descendant / child combinators) and
    /// evaluates only the display and visibility properties (so e.g. <c>.hidden { display: none; }</c> hides);
    /// rules with pseudo-classes never match. A sheet loaded from JSON has no rules.
    /// </summary>
    public class StyleSheet : ScriptableObject
    {
        [NonSerialized]
        private List<UssRule> _rules = new List<UssRule>();

        /// <summary>Stand-in only: a style sheet from USS text (for a <c>.uss</c> resource or a UXML <c>&lt;Style&gt;</c> block).</summary>
        public static StyleSheet FromUss(string ussText)
        {
            StyleSheet sheet = CreateInstance<StyleSheet>();
            sheet._rules = UssParser.ParseRules(ussText);
            return sheet;
        }

        /// <summary>The value a property gets from the style sheets on <paramref name="e"/> and its ancestors:
        /// the matching rule with the highest specificity, the later one on a tie.</summary>
        internal static bool TryResolve(VisualElement e, string property, out string value)
        {
            value = null;
            List<VisualElement> holders = null;
            for (VisualElement p = e; p != null; p = p.parent)
            {
                if (p.HasStyleSheets)
                {
                    (holders ??= new List<VisualElement>()).Add(p);
                }
            }
            if (holders == null)
            {
                return false;
            }
            int best = -1;
            for (int i = holders.Count - 1; i >= 0; i--)
            {
                foreach (StyleSheet sheet in holders[i].StyleSheetList)
                {
                    if (ReferenceEquals(sheet, null) || sheet._rules == null)
                    {
                        continue;
                    }
                    foreach (UssRule rule in sheet._rules)
                    {
                        if (rule.Specificity >= best && rule.Declarations.TryGetValue(property, out string v) && rule.Matches(e))
                        {
                            best = rule.Specificity;
                            value = v;
                        }
                    }
                }
            }
            return value != null;
        }
    }

    /// <summary>One selector of a USS rule with its declarations (internal to the stand-in).</summary>
    internal sealed class UssRule
    {
        private readonly List<(Compound part, bool child)> _parts;

        internal UssRule(List<(Compound part, bool child)> parts, Dictionary<string, string> declarations)
        {
            _parts = parts;
            Declarations = declarations;
            foreach ((Compound part, bool _) in parts)
            {
                Specificity += part.Specificity;
            }
        }

        internal Dictionary<string, string> Declarations { get; }

        internal int Specificity { get; }

        internal bool Matches(VisualElement e)
        {
            int i = _parts.Count - 1;
            if (!_parts[i].part.Matches(e))
            {
                return false;
            }
            VisualElement current = e;
            while (i > 0)
            {
                bool child = _parts[i].child;
                i--;
                Compound wanted = _parts[i].part;
                current = current.parent;
                if (child)
                {
                    if (current == null || !wanted.Matches(current))
                    {
                        return false;
                    }
                }
                else
                {
                    while (current != null && !wanted.Matches(current))
                    {
                        current = current.parent;
                    }
                    if (current == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>A compound selector such as <c>Button.primary#ok</c>.</summary>
        internal sealed class Compound
        {
            internal string Type;
            internal string Name;
            internal readonly List<string> Classes = new List<string>();

            internal int Specificity => (Name != null ? 100 : 0) + Classes.Count * 10 + (Type != null ? 1 : 0);

            internal bool Matches(VisualElement e)
            {
                if (Type != null && e.GetType().Name != Type)
                {
                    return false;
                }
                if (Name != null && e.name != Name)
                {
                    return false;
                }
                foreach (string c in Classes)
                {
                    if (!e.ClassListContains(c))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>Parses USS rules and inline style declarations (internal to the stand-in).</summary>
    internal static class UssParser
    {
        private static readonly Regex _comments = new Regex(@"/\*.*?\*/", RegexOptions.Singleline);
        private static readonly Regex _ruleBlocks = new Regex(@"([^{}]+)\{([^{}]*)\}");
        private static readonly Regex _compoundPart = new Regex(@"([.#]?)([A-Za-z_\-][A-Za-z0-9_\-]*)");

        internal static List<UssRule> ParseRules(string uss)
        {
            List<UssRule> rules = new List<UssRule>();
            if (string.IsNullOrEmpty(uss))
            {
                return rules;
            }
            string text = _comments.Replace(uss, " ");
            foreach (Match block in _ruleBlocks.Matches(text))
            {
                Dictionary<string, string> declarations = ParseDeclarations(block.Groups[2].Value);
                foreach (string selector in block.Groups[1].Value.Split(','))
                {
                    List<(UssRule.Compound, bool)> parts = ParseSelector(selector.Trim());
                    if (parts != null)
                    {
                        rules.Add(new UssRule(parts, declarations));
                    }
                }
            }
            return rules;
        }

        /// <summary>The compound selectors of a selector with whether each is a direct child of the previous;
        /// null for what the stand-in cannot match (pseudo-classes, attribute selectors).</summary>
        private static List<(UssRule.Compound, bool)> ParseSelector(string selector)
        {
            if (selector.Length == 0 || selector.IndexOfAny(new[] { ':', '[', '+', '~' }) >= 0)
            {
                return null;
            }
            List<(UssRule.Compound, bool)> parts = new List<(UssRule.Compound, bool)>();
            bool child = false;
            foreach (string token in selector.Replace(">", " > ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == ">")
                {
                    child = true;
                    continue;
                }
                UssRule.Compound compound = new UssRule.Compound();
                if (token != "*")
                {
                    int consumed = 0;
                    foreach (Match m in _compoundPart.Matches(token))
                    {
                        if (m.Index != consumed)
                        {
                            return null;
                        }
                        consumed = m.Index + m.Length;
                        string kind = m.Groups[1].Value;
                        string id = m.Groups[2].Value;
                        if (kind == ".")
                        {
                            compound.Classes.Add(id);
                        }
                        else if (kind == "#")
                        {
                            compound.Name = id;
                        }
                        else
                        {
                            compound.Type = id;
                        }
                    }
                    if (consumed != token.Length)
                    {
                        return null;
                    }
                }
                parts.Add((compound, child));
                child = false;
            }
            return parts.Count > 0 ? parts : null;
        }

        /// <summary><c>name: value; …</c> → lower-case property names to trimmed values.</summary>
        internal static Dictionary<string, string> ParseDeclarations(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            foreach (string declaration in text.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                string property = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                string value = declaration.Substring(colon + 1).Trim();
                if (property.Length > 0 && value.Length > 0)
                {
                    result[property] = value;
                }
            }
            return result;
        }

        /// <summary>Sets the inline style from a UXML <c>style</c> attribute. Understood: display, visibility, position,
        /// flex-*, align-*, justify-content, sizes, offsets, margin/padding (and their 1-value shorthands), border widths,
        /// opacity, font-size, overflow, white-space, -unity-font-style, -unity-text-align, color, background-color.</summary>
        internal static void ApplyInline(VisualElement e, string text)
        {
            IStyle s = e.style;
            foreach (KeyValuePair<string, string> d in ParseDeclarations(text))
            {
                string v = d.Value;
                // Unity applies every USS property written in a style attribute. Here any property
                // without a case below, such as border-color or border-radius, is dropped
                // silently, and so is a value that fails to parse.
                switch (d.Key)
                {
                    case "display": if (TryEnum(v, out DisplayStyle display)) s.display = display; break;
                    case "visibility": if (TryEnum(v, out Visibility visibility)) s.visibility = visibility; break;
                    case "position": if (TryEnum(v, out Position position)) s.position = position; break;
                    case "flex-direction": if (TryEnum(v, out FlexDirection direction)) s.flexDirection = direction; break;
                    case "flex-wrap": if (TryEnum(v, out Wrap wrap)) s.flexWrap = wrap; break;
                    case "flex-grow": if (TryFloat(v, out float grow)) s.flexGrow = grow; break;
                    case "flex-shrink": if (TryFloat(v, out float shrink)) s.flexShrink = shrink; break;
                    case "flex-basis": if (TryLength(v, out Length basis)) s.flexBasis = basis; break;
                    case "align-items": if (TryEnum(v, out Align alignItems)) s.alignItems = alignItems; break;
                    case "align-self": if (TryEnum(v, out Align alignSelf)) s.alignSelf = alignSelf; break;
                    case "align-content": if (TryEnum(v, out Align alignContent)) s.alignContent = alignContent; break;
                    case "justify-content": if (TryEnum(v, out Justify justify)) s.justifyContent = justify; break;
                    case "width": if (TryLength(v, out Length width)) s.width = width; break;
                    case "height": if (TryLength(v, out Length height)) s.height = height; break;
                    case "min-width": if (TryLength(v, out Length minWidth)) s.minWidth = minWidth; break;
                    case "min-height": if (TryLength(v, out Length minHeight)) s.minHeight = minHeight; break;
                    case "max-width": if (TryLength(v, out Length maxWidth)) s.maxWidth = maxWidth; break;
                    case "left": if (TryLength(v, out Length left)) s.left = left; break;
                    case "top": if (TryLength(v, out Length top)) s.top = top; break;
                    case "right": if (TryLength(v, out Length right)) s.right = right; break;
                    case "bottom": if (TryLength(v, out Length bottom)) s.bottom = bottom; break;
                    // Only a single length parses here. For margin: 4px 8px, TryLength fails and
                    // all four margins stay as they were, while Unity's shorthand also takes two
                    // to four values. The same holds for padding and border-width below.
                    case "margin": if (TryLength(v, out Length margin)) s.marginLeft = s.marginRight = s.marginTop = s.marginBottom = margin; break;
                    case "margin-left": if (TryLength(v, out Length ml)) s.marginLeft = ml; break;
                    case "margin-right": if (TryLength(v, out Length mr)) s.marginRight = mr; break;
                    case "margin-top": if (TryLength(v, out Length mt)) s.marginTop = mt; break;
                    case "margin-bottom": if (TryLength(v, out Length mb)) s.marginBottom = mb; break;
                    case "padding": if (TryLength(v, out Length padding)) s.paddingLeft = s.paddingRight = s.paddingTop = s.paddingBottom = padding; break;
                    case "padding-left": if (TryLength(v, out Length pl)) s.paddingLeft = pl; break;
                    case "padding-right": if (TryLength(v, out Length pr)) s.paddingRight = pr; break;
                    case "padding-top": if (TryLength(v, out Length pt)) s.paddingTop = pt; break;
                    case "padding-bottom": if (TryLength(v, out Length pb)) s.paddingBottom = pb; break;
                    case "border-width": if (TryFloat(v, out float bw)) s.borderLeftWidth = s.borderRightWidth = s.borderTopWidth = s.borderBottomWidth = bw; break;
                    case "border-left-width": if (TryFloat(v, out float blw)) s.borderLeftWidth = blw; break;
                    case "border-right-width": if (TryFloat(v, out float brw)) s.borderRightWidth = brw; break;
                    case "border-top-width": if (TryFloat(v, out float btw)) s.borderTopWidth = btw; break;
                    case "border-bottom-width": if (TryFloat(v, out float bbw)) s.borderBottomWidth = bbw; break;
                    case "opacity": if (TryFloat(v, out float opacity)) s.opacity = opacity; break;
                    case "font-size": if (TryLength(v, out Length fontSize)) s.fontSize = fontSize; break;
                    case "overflow": if (TryEnum(v, out Overflow overflow)) s.overflow = overflow; break;
                    case "white-space": if (TryEnum(v, out WhiteSpace whiteSpace)) s.whiteSpace = whiteSpace; break;
                    case "-unity-font-style": if (TryEnum(v, out FontStyle fontStyle)) s.unityFontStyleAndWeight = fontStyle; break;
                    case "-unity-text-align": if (TryEnum(v, out TextAnchor anchor)) s.unityTextAlign = anchor; break;
                    case "color": if (TryColor(v, out Color color)) s.color = color; break;
                    case "background-color": if (TryColor(v, out Color background)) s.backgroundColor = background; break;
                }
            }
        }

        /// <summary>A kebab-case keyword (<c>flex-start</c>, <c>nowrap</c>, <c>bold-and-italic</c>) as an enum value.</summary>
        internal static bool TryEnum<T>(string v, out T value) where T : struct =>
            Enum.TryParse(v.Replace("-", string.Empty), true, out value) && Enum.IsDefined(typeof(T), value);

        internal static bool TryFloat(string v, out float value) =>
            float.TryParse(v.Trim().Replace("px", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// A plain number, a number with px, or a percentage parses. The keyword auto, which Unity
        /// accepts for width, height and flex-basis, fails here, so such a declaration is skipped
        /// and the property keeps its earlier value.
        /// </summary>
        internal static bool TryLength(string v, out Length value)
        {
            v = v.Trim();
            if (v.EndsWith("%", StringComparison.Ordinal)
                && float.TryParse(v.Substring(0, v.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
            {
                value = Length.Percent(percent);
                return true;
            }
            if (TryFloat(v, out float px))
            {
                value = new Length(px);
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>#rgb, #rrggbb, #rrggbbaa, rgb(r, g, b), rgba(r, g, b, a).</summary>
        internal static bool TryColor(string v, out Color value)
        {
            // Unity's USS accepts colour keywords such as red or transparent. Here they match
            // neither the # branch nor the rgb pattern, so TryColor returns false and the
            // declaration is ignored.
            value = default;
            v = v.Trim();
            if (v.StartsWith("#", StringComparison.Ordinal))
            {
                string hex = v.Substring(1);
                if (hex.Length == 3)
                {
                    hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
                }
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint n))
                {
                    return false;
                }
                if (hex.Length == 6)
                {
                    n = (n << 8) | 0xFF;
                }
                value = new Color(((n >> 24) & 0xFF) / 255f, ((n >> 16) & 0xFF) / 255f, ((n >> 8) & 0xFF) / 255f, (n & 0xFF) / 255f);
                return true;
            }
            Match m = Regex.Match(v, @"^rgba?\(([^)]*)\)$");
            if (!m.Success)
            {
                return false;
            }
            string[] parts = m.Groups[1].Value.Split(',');
            if (parts.Length < 3 || parts.Length > 4)
            {
                return false;
            }
            float[] c = { 0f, 0f, 0f, 1f };
            for (int i = 0; i < parts.Length; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out c[i]))
                {
                    return false;
                }
            }
            value = new Color(c[0] / 255f, c[1] / 255f, c[2] / 255f, c[3]);
            return true;
        }
    }
}
