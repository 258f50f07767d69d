// Stand-in for Unity: uGUI (canvas, graphics, layout components, slider). They hold their values; nothing is laid out or drawn.
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    /// <summary>Offsets from the four edges of a rectangle (a layout group's padding).</summary>
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    /// <summary>The root of a uGUI hierarchy. Adding one makes the GameObject's transform a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        public Camera worldCamera { get; set; }

        /// <summary>Unity lays out dirty canvases here; the stand-in has no layout to run.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Whether a screen point (pixels from the left and the bottom) falls inside the rectangle: the ray
        /// through the point (from <paramref name="cam"/>, or straight into the screen when it is null, as for
        /// an overlay canvas) meets the rectangle's plane inside its rect.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }
            Ray ray = cam != null
                ? cam.ScreenPointToRay(screenPoint)
                : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter))
            {
                return false;
            }
            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(enter));
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    /// <summary>Something a canvas would draw: a color and whether it catches pointer rays.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        /// <summary>The part of the texture shown, in UV coordinates (the whole texture unless set).</summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Selectable : UIBehaviour
    {
    }

    /// <summary>A value between <see cref="minValue"/> and <see cref="maxValue"/>; changing it raises <see cref="onValueChanged"/>.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable
    {
        private float _value;
        private float _minValue;
        private float _maxValue = 1f;

        public class SliderEvent : UnityEvent<float>
        {
        }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>Changing the range re-clamps the value (raising <see cref="onValueChanged"/> if that changes it).</summary>
        public float minValue
        {
            get => _minValue;
            set
            {
                if (_minValue == value)
                {
                    return;
                }
                _minValue = value;
                Set(_value, true);
            }
        }

        public float maxValue
        {
            get => _maxValue;
            set
            {
                if (_maxValue == value)
                {
                    return;
                }
                _maxValue = value;
                Set(_value, true);
            }
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            float clamped = _minValue <= _maxValue
                ? Mathf.Clamp(input, _minValue, _maxValue)
                : Mathf.Clamp(input, _maxValue, _minValue);
            if (_value == clamped)
            {
                return;
            }
            _value = clamped;
            if (sendCallback)
            {
                onValueChanged?.Invoke(clamped);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;

        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
    }
}
