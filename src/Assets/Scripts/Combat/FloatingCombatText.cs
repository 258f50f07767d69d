using System.Collections.Generic;
using Phalanx.Core;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.Combat
{
    /// <summary>
    /// Floating popups over units on hit, heal, recovery, effectiveness,
    /// crit, prevention, block, immunity, miss, dodge, counter, resist and
    /// gains.
    ///
    /// Popups are queued: an event enqueues a request, and while any are
    /// pending a fixed stagger delay gates EMISSION — at most one popup
    /// spawns per interval. Queued popups drain on the stagger clock while
    /// in-flight ones rise freely.
    ///
    /// Numbers are UI Toolkit LABELS with rich text enabled, so suffixes
    /// like "<size=60%>" render inline. Labels are pooled on this object's
    /// UIDocument; world positions are projected to the panel every frame,
    /// so rotating the camera keeps the popup over its world anchor.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class FloatingCombatText : MonoBehaviour
    {
        private const float LifeSeconds = 1.1f;
        private const float RiseWorld = 1.3f;
        private const float HeadHeight = 2.2f;
        private const float JitterWorld = 0.35f;
        private const float PopScale = 1.4f;
        private const float PopTime = 0.15f;
        private const float LabelW = 300f;
        private const float LabelH = 100f;

        [SerializeField] private float _outlineWidth = 1.6f;

        [SerializeField] private float _staggerDelay = 0.32f;

        private readonly struct Pending
        {
            public readonly Vector3 Anchor;
            public readonly string Text;
            public readonly Color Color;
            public readonly float FontSize;

            public Pending(Vector3 anchor, string text, Color color, float fontSize)
            {
                Anchor = anchor;
                Text = text;
                Color = color;
                FontSize = fontSize;
            }
        }

        private class Popup
        {
            public Label Label;
            public Vector3 Anchor;
            public Color Color;
            public float Age;
        }

        private readonly List<Popup> _active = new List<Popup>();
        private readonly Stack<Label> _pool = new Stack<Label>();
        private readonly Queue<Pending> _queue = new Queue<Pending>();
        private UIDocument _doc;
        private float _nextEmitTime;

        private void Awake()
        {
            _doc = GetComponent<UIDocument>();
        }

        private void OnEnable()
        {
            EventBus.Subscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Subscribe<UnitHealedEvent>(OnHealed);
            EventBus.Subscribe<UnitMissedEvent>(OnMissed);
            EventBus.Subscribe<UnitDodgedEvent>(OnDodged);
            EventBus.Subscribe<UnitCounteredEvent>(OnCountered);
            EventBus.Subscribe<StatusResistedEvent>(OnResisted);
            EventBus.Subscribe<UnitRecoveredEvent>(OnRecovered);
            EventBus.Subscribe<ClassXpGainedEvent>(OnClassXp);
            EventBus.Subscribe<AffinityGainedEvent>(OnAffinity);
            EventBus.Subscribe<SiphonGainedEvent>(OnSiphon);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Unsubscribe<UnitHealedEvent>(OnHealed);
            EventBus.Unsubscribe<UnitMissedEvent>(OnMissed);
            EventBus.Unsubscribe<UnitDodgedEvent>(OnDodged);
            EventBus.Unsubscribe<UnitCounteredEvent>(OnCountered);
            EventBus.Unsubscribe<StatusResistedEvent>(OnResisted);
            EventBus.Unsubscribe<UnitRecoveredEvent>(OnRecovered);
            EventBus.Unsubscribe<ClassXpGainedEvent>(OnClassXp);
            EventBus.Unsubscribe<AffinityGainedEvent>(OnAffinity);
            EventBus.Unsubscribe<SiphonGainedEvent>(OnSiphon);
        }

        private void OnDamaged(UnitDamagedEvent evt)
        {
            if (evt.Target == null) return;

            // An immune hit shows only "IMMUNE". The amount, crit and suffixes are skipped.
            if (evt.WasImmune)
            {
                Spawn(evt.Target, "IMMUNE", Palette.CoolGray, 40f);
                return;
            }

            // Magnitude text: "!" marks back hits, each doubling of
            // effectiveness and crits, and each of those pops larger.
            // Every halving of effectiveness shrinks the text instead.
            string text = evt.Amount.ToString();
            Color color = ElementColor(evt.Element);
            float size = 36f;
            if (evt.FacingRelation == FacingRelation.Back)
            {
                text += "!";
                size = 50f;
            }

            // Rounds log2 of effectiveness to whole doublings: 2 gives 1, 4 gives 2, 1.5 gives 1
            // and 0.5 gives -1. Zero or negative effectiveness skips the log, which would be
            // infinite or undefined, and counts as 0.
            int steps = evt.Effectiveness > 0f ? Mathf.RoundToInt(Mathf.Log(evt.Effectiveness, 2f)) : 0;
            if (steps > 0)
            {
                text += new string('!', steps);
                // Each doubling adds a "!" and 10 points of size. A crit back hit at 2x reads
                // "25!!!" at 50 + 10 + 12 = 72.
                size += 10f * steps;
            }
            else if (steps < 0)
            {
                // Weak and resisted both pop smaller, one notch per halving.
                size = Mathf.Max(20f, size + 7f * steps);
            }

            if (evt.WasCrit)
            {
                text += "!";
                size += 12f;
            }

            // Prevented takes precedence over blocked; either is appended
            // as a smaller suffix.
            string display = evt.Prevented > 0 ? $"{text} <size=60%>({evt.Prevented} Prevented)</size>"
                           : evt.Blocked > 0 ? $"{text} <size=60%>({evt.Blocked} Blocked)</size>"
                           : text;
            Spawn(evt.Target, display, color, size);
        }

        private void OnHealed(UnitHealedEvent evt)
        {
            if (evt.Target == null) return;

            float size = 36f;
            string text = "+" + evt.Amount;
            if (evt.WasCrit)
            {
                text += "!";
                size += 12f;
            }

            Spawn(evt.Target, text, Palette.Olive, size);
        }

        private void OnRecovered(UnitRecoveredEvent evt)
        {
            // A full recovery shows nothing. Only a partial one shows "+1".
            if (evt.Unit != null && !evt.Full)
            {
                Spawn(evt.Unit, "+1", Palette.Olive, 40f);
            }
        }

        private void OnMissed(UnitMissedEvent evt)
        {
            if (evt.Target != null) Spawn(evt.Target, "MISS", Palette.CoolGray, 40f);
        }

        private void OnDodged(UnitDodgedEvent evt)
        {
            if (evt.Target != null) Spawn(evt.Target, "DODGE", Palette.Teal, 40f);
        }

        private void OnCountered(UnitCounteredEvent evt)
        {
            if (evt.Target != null) Spawn(evt.Target, "COUNTER", Palette.Gold, 42f);
        }

        private void OnResisted(StatusResistedEvent evt)
        {
            if (evt.Target != null) Spawn(evt.Target, "RESIST", new Color(0.6f, 0.64f, 0.86f), 40f);
        }

        // Class XP gains; several at once stack in the queue and the
        // stagger delay keeps them legible.
        private void OnClassXp(ClassXpGainedEvent evt)
        {
            if (evt.Unit != null)
                Spawn(evt.Unit, $"+{evt.Amount} XP", new Color(0.6f, 0.8f, 1f), 30f);
        }

        // Affinity gains read as "+3 Fire" in the element's color.
        private void OnAffinity(AffinityGainedEvent evt)
        {
            if (evt.Unit != null)
                Spawn(evt.Unit, $"+{evt.Amount} {evt.Element}", ElementColor(evt.Element), 30f);
        }

        // Siphon gains read as gold diamonds.
        private void OnSiphon(SiphonGainedEvent evt)
        {
            if (evt.Unit != null)
                Spawn(evt.Unit, $"+{evt.Amount} ◆", Palette.Gold, 42f);
        }

        private void Spawn(Unit target, string text, Color color, float fontSize)
        {
            if (target == null) return;
            // Head anchor (well clear of the ~1.0 unit body), world-aligned
            // horizontal jitter — pure world-space math, so the popup spread
            // survives camera rotation.
            Vector3 anchor = target.transform.position
                + Vector3.up * HeadHeight
                + new Vector3(Random.Range(-JitterWorld, JitterWorld), 0f, 0f);

            // The anchor is fixed when the popup is queued, so it stays where the unit stood, even
            // if the unit moves while the popup waits or rises.
            _queue.Enqueue(new Pending(anchor, text, color, fontSize));
        }

        private void Emit(Pending req)
        {
            VisualElement root = _doc.rootVisualElement;
            // With no root, the request is already dequeued and is dropped, and the stagger clock
            // still advances.
            if (root == null) return;

            UITheme.Apply(root);
            // Ignore picking keeps the popup layer from catching pointer input meant for the UI or
            // the scene.
            root.pickingMode = PickingMode.Ignore;
            Label label = _pool.Count > 0 ? _pool.Pop() : CreateLabel();
            label.text = req.Text;
            label.style.fontSize = req.FontSize;
            label.style.color = req.Color;
            // Starts at the pop scale, so the first frame matches the start of the scale-in.
            label.style.scale = new Scale(Vector2.one * PopScale);
            label.style.display = DisplayStyle.Flex;
            root.Add(label);

            Popup popup = new Popup
            {
                Label = label,
                Anchor = req.Anchor,
                Color = req.Color,
                Age = 0f
            };
            _active.Add(popup);
        }

        private void LateUpdate()
        {
            // At most one queued popup is emitted per frame, even when the stagger delay is zero.
            // _nextEmitTime starts at 0, so the first request shows at once.
            if (_queue.Count > 0 && Time.time >= _nextEmitTime)
            {
                Emit(_queue.Dequeue());
                // A negative stagger delay is clamped to 0. Time.time is scaled time, so a zero
                // timeScale holds the queue back and freezes popups in flight.
                _nextEmitTime = Time.time + Mathf.Max(0f, _staggerDelay);
            }

            if (_active.Count == 0) return;

            IPanel panel = _doc.rootVisualElement?.panel;
            Camera cam = ActiveCamera();

            // Goes backward so that RemoveAt doesn't shift an unvisited popup into the current
            // index.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Popup popup = _active[i];
                popup.Age += Time.deltaTime;
                // t is the normalized life, from 0 to 1. At 1 or more the popup is retired.
                float t = popup.Age / LifeSeconds;
                if (t >= 1f)
                {
                    // Expired labels stay children of root and are only hidden. Emit's root.Add
                    // moves a reused label to the end, so it draws over older popups.
                    popup.Label.style.display = DisplayStyle.None;
                    _pool.Push(popup.Label);
                    _active.RemoveAt(i);
                    continue;
                }

                // Rise straight up from the anchor over the popup's life.
                Vector3 worldPos = popup.Anchor
                    + Vector3.up * (RiseWorld * t);
                // A point behind the camera has negative depth and would project to a mirrored
                // spot on screen, so it is hidden instead. With no panel or camera, popups stay
                // hidden but still age out.
                bool inFront = panel != null && cam != null
                    && cam.WorldToScreenPoint(worldPos).z > 0f;
                popup.Label.style.display = inFront ? DisplayStyle.Flex : DisplayStyle.None;
                if (inFront)
                {
                    Vector2 local = RuntimePanelUtils.CameraTransformWorldToPanel(
                        panel, worldPos, cam);
                    // Centres the fixed 300×100 box on the projected point. This works because
                    // CreateLabel fixes the width and height.
                    popup.Label.style.left = local.x - LabelW * 0.5f;
                    popup.Label.style.top = local.y - LabelH * 0.5f;

                    // Pop in (scale 1.4 → 1.0) over the first 0.15s; fade late.
                    float popT = popup.Age < PopTime ? Mathf.Lerp(PopScale, 1f, popup.Age / PopTime) : 1f;
                    popup.Label.style.scale = new Scale(new Vector2(popT, popT));

                    // Alpha stays at 1 for the first 60% of the life, about 0.66s, then falls
                    // linearly to 0. At t = 0.8 it is 0.5.
                    float alpha = t < 0.6f ? 1f : Mathf.InverseLerp(1f, 0.6f, t);
                    Color c = popup.Color;
                    c.a = alpha;
                    popup.Label.style.color = c;
                }
            }
        }

        private Label CreateLabel()
        {
            Label label = new Label
            {
                pickingMode = PickingMode.Ignore
            };
            label.enableRichText = true;
            label.style.position = Position.Absolute;
            label.style.width = LabelW;
            label.style.height = LabelH;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            // The outline width is read only when a label is created. Changing the field later
            // affects only new labels.
            label.style.unityTextOutlineWidth = _outlineWidth;
            label.style.unityTextOutlineColor = Palette.Charcoal;
            label.style.display = DisplayStyle.None;
            return label;
        }

        private static Color ElementColor(ElementFlags e)
        {
            // The checks run in a fixed order, so a value with several flags takes the first
            // match. Fire wins over Frost, and so on.
            if ((e & ElementFlags.Fire) != 0) return Palette.BrickRed;
            if ((e & ElementFlags.Frost) != 0) return Palette.Teal;
            if ((e & ElementFlags.Lightning) != 0) return Palette.Gold;
            if ((e & ElementFlags.Poison) != 0) return Palette.Olive;
            if ((e & ElementFlags.Holy) != 0) return Palette.Amber;
            if ((e & ElementFlags.Dark) != 0) return Palette.Plum;
            if ((e & ElementFlags.Earth) != 0) return Palette.Brown;
            return Palette.Tan;
        }

        // Camera.main may be missing or disabled; fall back to the first
        // active camera.
        private static Camera ActiveCamera()
        {
            Camera cam = Camera.main;
            if (cam != null && cam.isActiveAndEnabled) return cam;
            Camera[] all = Camera.allCameras;
            // Camera.allCameras lists only enabled cameras. With none, the result is null and
            // popups stay hidden.
            return all.Length > 0 ? all[0] : null;
        }
    }
}
