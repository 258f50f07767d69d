// Stand-in for the Unity Input System: a keyboard and a mouse the host drives (a press lasts exactly one frame).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl { }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl { }

    /// <summary>Per-frame input bookkeeping the engine loop runs (stand-in only).</summary>
    public static class InputState
    {
        internal static void BeginFrame()
        {
            Keyboard.current.BeginFrame();
            Mouse.current.leftButton.BeginFrame();
        }

        internal static void EndFrame()
        {
            Keyboard.current.EndFrame();
            Mouse.current.leftButton.EndFrame();
        }

        internal static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        public static Keyboard current { get; internal set; } = new Keyboard();

        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
        public KeyControl escapeKey => Key("escape");

        private KeyControl Key(string name)
        {
            if (!_keys.TryGetValue(name, out KeyControl k)) _keys[name] = k = new KeyControl();
            return k;
        }

        /// <summary>Host: presses a key (by name: escape, space, enter, a…) for the next frame.</summary>
        public void Press(string keyName)
        {
            Key(keyName).Queue();
            anyKey.Queue();
        }

        internal void BeginFrame()
        {
            anyKey.BeginFrame();
            foreach (KeyControl k in _keys.Values) k.BeginFrame();
        }

        internal void EndFrame()
        {
            anyKey.EndFrame();
            foreach (KeyControl k in _keys.Values) k.EndFrame();
        }
    }

    public abstract class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();

        /// <summary>Host: moves the pointer (screen pixels, origin bottom-left).</summary>
        public void MoveTo(Vector2 screenPosition) => position.Value = screenPosition;

        /// <summary>Host: clicks the left button during the next frame.</summary>
        public void Click() => leftButton.Queue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        /// <summary>
        /// An axis always reads 0 in this stub, whatever the device does; in the Input System an
        /// AxisControl reads its value from the device's state.
        /// </summary>
        public override float ReadValue() => 0f;
    }

    public class ButtonControl : AxisControl
    {
        private bool _queued, _pressedThisFrame;

        public bool wasPressedThisFrame => _pressedThisFrame;
        public override float ReadValue() => _pressedThisFrame ? 1f : 0f;

        internal void Queue() => _queued = true;
        /// <summary>
        /// A queued press lasts only the next frame, so a button is never held down here; in the
        /// Input System a button stays pressed until it is released.
        /// </summary>
        internal void BeginFrame() { _pressedThisFrame = _queued; _queued = false; }
        internal void EndFrame() => _pressedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Value;
        public override Vector2 ReadValue() => Value;
    }
}
