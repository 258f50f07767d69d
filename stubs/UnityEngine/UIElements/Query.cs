// Stand-in for Unity UI Toolkit: Q / Query (find elements by type, name and class in an element's subtree).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Searches an element and its descendants (the whole hierarchy, depth first, the element itself first).</summary>
    public static class UQueryExtensions
    {
        /// <summary>The first element with this name and class (either may be null = any).</summary>
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className).First();

        /// <summary>The first element of type T with this name and class (either may be null = any).</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);
    }

    /// <summary>A query over an element's subtree, evaluated when its results are asked for.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        public T First()
        {
            foreach (T match in Matches())
            {
                return match;
            }
            return null;
        }

        public List<T> ToList() => new List<T>(Matches());

        public void ForEach(Action<T> funcCall)
        {
            foreach (T match in ToList())
            {
                funcCall(match);
            }
        }

        private IEnumerable<T> Matches()
        {
            if (_root == null)
            {
                yield break;
            }
            List<VisualElement> all = new List<VisualElement>();
            _root.CollectSubtree(all);
            foreach (VisualElement e in all)
            {
                if (e is T t
                    && (_name == null || e.name == _name)
                    && (_className == null || e.ClassListContains(_className)))
                {
                    yield return t;
                }
            }
        }
    }
}
