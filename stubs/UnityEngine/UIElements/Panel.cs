// Stand-in for Unity UI Toolkit: IPanel (one per live UIDocument) and RuntimePanelUtils (screen/world to panel coordinates).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>The panel a document's tree is drawn in. Panel coordinates: pixels from the top-left of the screen.</summary>
    public interface IPanel
    {
        /// <summary>The topmost displayed element with pickingMode Position whose worldBound holds the point
        /// (the document's root itself is not picked), or null.</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>The panel of one UIDocument (internal to the stand-in).</summary>
    internal sealed class DocumentPanel : IPanel
    {
        private readonly UIDocument _document;

        internal DocumentPanel(UIDocument document)
        {
            _document = document;
        }

        public VisualElement Pick(Vector2 point)
        {
            List<VisualElement> all = new List<VisualElement>();
            _document.rootVisualElement.CollectSubtree(all);
            return all.Skip(1).LastOrDefault(e => e.pickingMode == PickingMode.Position && UIToolkitHost.IsDisplayed(e) && e.worldBound.Contains(point));
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen point (origin bottom-left) to panel point (origin top-left): y is flipped.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) =>
            new Vector2(screenPosition.x, Screen.height - screenPosition.y);

        /// <summary>World point to panel point through the camera's WorldToScreenPoint, then y flipped.</summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(screen.x, screen.y));
        }
    }
}
