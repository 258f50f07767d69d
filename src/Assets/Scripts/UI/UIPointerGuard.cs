using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// Static registry of all active UI Toolkit documents and custom UI areas.
    /// Used by raw-input systems to avoid firing game actions when the player
    /// clicks on UI elements.
    /// </summary>
    public static class UIPointerGuard
    {
        private static readonly List<UIDocument> _docs = new List<UIDocument>();
        private static readonly List<Func<Vector2, bool>> _areas = new List<Func<Vector2, bool>>();

        public static void Register(UIDocument doc)
        {
            // Duplicates are skipped, so one Unregister call fully removes a document.
            if (!_docs.Contains(doc)) _docs.Add(doc);
        }

        public static void Unregister(UIDocument doc) => _docs.Remove(doc);

        /// <summary>Reserve a non-UIToolkit screen region (e.g. a UGUI control).</summary>
        public static void ReserveArea(Func<Vector2, bool> hitTest)
        {
            // Delegates compare by target and method, so re-reserving the same method on the same
            // object is ignored, and ReleaseArea needs an equal delegate.
            if (hitTest != null && !_areas.Contains(hitTest)) _areas.Add(hitTest);
        }

        public static void ReleaseArea(Func<Vector2, bool> hitTest) => _areas.Remove(hitTest);

        /// <summary>Returns true when the screen position falls on any registered UI element.</summary>
        public static bool Blocks(Vector2 screenPos)
        {
            foreach (var doc in _docs)
            {
                // Unity's overloaded == also treats destroyed documents as null, so a document
                // destroyed without being unregistered is skipped.
                if (doc == null) continue;
                var panel = doc.rootVisualElement?.panel;
                if (panel == null) continue;
                // Pick works in panel coordinates, so the screen position is converted first.
                var panelPos = RuntimePanelUtils.ScreenToPanel(panel, screenPos);
                if (panel.Pick(panelPos) != null) return true;
            }

            foreach (var area in _areas)
                if (area != null && area(screenPos)) return true;

            return false;
        }
    }
}
