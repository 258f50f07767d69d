// Stand-in for Unity UI Toolkit: VisualTreeAsset, a UXML document read with System.Xml and cloned into elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A UXML tree. <see cref="FromUxml"/> reads <c>&lt;ui:UXML&gt;</c> with VisualElement, Label, Button, ScrollView,
    /// Toggle, Slider, TextField and TextElement elements (matched by local name; an unknown element becomes a
    /// VisualElement) and the attributes name, class, text, label, value, low-value, high-value, picking-mode,
    /// tooltip, focusable, enabled and style (inline declarations, see the stand-in's USS parser). A
    /// <c>&lt;Style&gt;</c> element adds its sheet (<c>src</c>, a file beside the UXML, or USS text inside) to its
    /// parent element (or to the clone target at the top level).
    /// </summary>
    public class VisualTreeAsset : ScriptableObject
    {
        [NonSerialized]
        private UxmlNode _root = new UxmlNode("UXML");

        [ThreadStatic]
        private static Func<string, string> _readStyle;

        /// <summary>Stand-in only: parses UXML text (Resources.Load calls it for <c>Resources/&lt;path&gt;.uxml</c>);
        /// <paramref name="readStyle"/> reads a <c>&lt;Style src&gt;</c> file's text.</summary>
        public static VisualTreeAsset FromUxml(string uxmlText, Func<string, string> readStyle = null)
        {
            _readStyle = readStyle;
            XmlDocument doc = new XmlDocument();
            using (StringReader text = new StringReader(uxmlText ?? string.Empty))
            using (XmlTextReader reader = new XmlTextReader(text) { Namespaces = false, DtdProcessing = DtdProcessing.Ignore })
            {
                doc.Load(reader);
            }
            XmlElement rootElement = doc.DocumentElement;
            if (rootElement == null || LocalName(rootElement) != "UXML")
            {
                throw new FormatException("UXML: the root element must be <UXML>.");
            }
            VisualTreeAsset asset = CreateInstance<VisualTreeAsset>();
            asset._root = Read(rootElement);
            return asset;
        }

        /// <summary>Builds a fresh copy of the tree under <paramref name="target"/>.</summary>
        public void CloneTree(VisualElement target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            Populate(target, _root);
        }

        /// <summary>
        /// The prefix is dropped and namespaces are never checked, so ui:Button and Button both
        /// build a Button, unlike Unity, which resolves element types through their xmlns
        /// namespace.
        /// </summary>
        private static string LocalName(XmlNode node)
        {
            string n = node.Name;
            int colon = n.LastIndexOf(':');
            return colon >= 0 ? n.Substring(colon + 1) : n;
        }

        private static UxmlNode Read(XmlElement element)
        {
            UxmlNode node = new UxmlNode(LocalName(element));
            foreach (XmlAttribute a in element.Attributes)
            {
                if (!a.Name.StartsWith("xmlns", StringComparison.Ordinal))
                {
                    node.Attributes[LocalName(a)] = a.Value;
                }
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement ce)
                {
                    string type = LocalName(ce);
                    if (type == "Style")
                    {
                        string src = ce.GetAttribute("src");
                        if (src.Length > 0 && _readStyle != null)
                        {
                            node.StyleSheets.Add(StyleSheet.FromUss(_readStyle(src)));
                        }
                        else if (!string.IsNullOrWhiteSpace(ce.InnerText))
                        {
                            node.StyleSheets.Add(StyleSheet.FromUss(ce.InnerText));
                        }
                        else
                        {
                            Debug.LogWarning($"[UXML] <Style src=\"{src}\"> could not be read.");
                        }
                        continue;
                    }
                    node.Children.Add(Read(ce));
                }
            }
            return node;
        }

        private static void Populate(VisualElement target, UxmlNode node)
        {
            foreach (StyleSheet sheet in node.StyleSheets)
            {
                target.styleSheets.Add(sheet);
            }
            foreach (UxmlNode child in node.Children)
            {
                target.Add(Build(child));
            }
        }

        private static VisualElement Build(UxmlNode node)
        {
            node.Attributes.TryGetValue("label", out string label);
            node.Attributes.TryGetValue("value", out string value);
            VisualElement e;
            switch (node.Type)
            {
                case "VisualElement":
                    e = new VisualElement();
                    break;
                case "Label":
                    e = new Label();
                    break;
                case "Button":
                    e = new Button();
                    break;
                case "TextElement":
                    e = new TextElement();
                    break;
                case "ScrollView":
                    e = new ScrollView();
                    break;
                case "Toggle":
                    Toggle toggle = new Toggle { label = label };
                    if (value != null && bool.TryParse(value, out bool on))
                    {
                        toggle.SetValueWithoutNotify(on);
                    }
                    e = toggle;
                    break;
                case "Slider":
                    Slider slider = new Slider(Float(node, "low-value", 0f), Float(node, "high-value", 10f)) { label = label };
                    slider.SetValueWithoutNotify(Float(node, "value", 0f));
                    e = slider;
                    break;
                case "TextField":
                    TextField field = new TextField(label);
                    field.SetValueWithoutNotify(value ?? string.Empty);
                    e = field;
                    break;
                default:
                    Debug.LogWarning($"[UXML] <{node.Type}> is not known to the stand-in; it becomes a VisualElement.");
                    e = new VisualElement();
                    break;
            }

            foreach (KeyValuePair<string, string> a in node.Attributes)
            {
                // Attributes not handled below, such as binding-path or view-data-key, are dropped
                // without a warning, unlike Unity, which applies them.
                switch (a.Key)
                {
                    case "name":
                        e.name = a.Value;
                        break;
                    case "class":
                        foreach (string c in a.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                        {
                            e.AddToClassList(c);
                        }
                        break;
                    case "text":
                        if (e is TextElement te)
                        {
                            te.text = a.Value;
                        }
                        break;
                    case "picking-mode":
                        if (UssParser.TryEnum(a.Value, out PickingMode picking))
                        {
                            e.pickingMode = picking;
                        }
                        break;
                    case "tooltip":
                        e.tooltip = a.Value;
                        break;
                    case "focusable":
                        if (bool.TryParse(a.Value, out bool focusable))
                        {
                            e.focusable = focusable;
                        }
                        break;
                    case "enabled":
                        if (bool.TryParse(a.Value, out bool enabled))
                        {
                            e.SetEnabled(enabled);
                        }
                        break;
                    case "style":
                        UssParser.ApplyInline(e, a.Value);
                        break;
                }
            }
            Populate(e, node);
            return e;
        }

        private static float Float(UxmlNode node, string attribute, float fallback) =>
            node.Attributes.TryGetValue(attribute, out string s)
            && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;

        /// <summary>A parsed UXML element: the template elements are built from.</summary>
        private sealed class UxmlNode
        {
            internal UxmlNode(string type)
            {
                Type = type;
            }

            internal string Type { get; }

            internal Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

            internal List<UxmlNode> Children { get; } = new List<UxmlNode>();

            internal List<StyleSheet> StyleSheets { get; } = new List<StyleSheet>();
        }
    }
}
