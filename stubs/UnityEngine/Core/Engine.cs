// Stand-in for Unity: the player loop. Not a Unity API — the host (the start program, tests) drives it:
// register scene builders, call the [RuntimeInitializeOnLoadMethod]s, load a scene, then Step frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's player loop. Messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI,
    /// OnDisable, OnDestroy) are private methods found by reflection, called in Unity's order.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Behaviour> _behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<string, Action> _sceneBuilders = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static List<Component> _deferredAwake;
        private static (string name, AsyncOperation op)? _pendingLoad;

        /// <summary>Number of frames started since the last <see cref="Reset"/>.</summary>
        public static int FrameCount { get; private set; }

        /// <summary>How many times a coroutine has run on since the last <see cref="Reset"/> (a host
        /// sees the game is busy while it grows).</summary>
        public static int CoroutineSteps { get; private set; }

        /// <summary>Name of the active scene.</summary>
        public static string ActiveScene { get; private set; } = "";

        /// <summary>Registers the code that creates a scene's GameObjects (what the scene file holds).</summary>
        public static void RegisterScene(string name, Action build) => _sceneBuilders[name] = build;

        public static bool HasScene(string name) => _sceneBuilders.ContainsKey(name);

        /// <summary>Calls every static [RuntimeInitializeOnLoadMethod] of the given load type in the assemblies.</summary>
        public static void RunInitializers(RuntimeInitializeLoadType when, params Assembly[] assemblies)
        {
            foreach (Assembly asm in assemblies)
            foreach (Type type in asm.GetTypes())
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr != null && attr.loadType == when) Invoke(m, null);
            }
        }

        /// <summary>Loads a scene now: destroys every object not kept by DontDestroyOnLoad, runs the
        /// scene's builder (Awake/OnEnable after it has created everything), raises sceneLoaded.</summary>
        public static void LoadScene(string name)
        {
            if (!_sceneBuilders.TryGetValue(name, out Action build))
                throw new ArgumentException($"Scene '{name}' couldn't be loaded: no builder is registered for it.");
            foreach (GameObject go in _objects.ToArray())
                if (!go._destroyed && go.transform.parent == null && !go._dontDestroyOnLoad) DestroyNow(go);
            _pendingDestroy.RemoveAll(p => p.obj._destroyed);
            ActiveScene = name;
            _deferredAwake = new List<Component>();
            try { build(); }
            finally
            {
                List<Component> deferred = _deferredAwake;
                _deferredAwake = null;
                foreach (Component c in deferred)
                    if (!c._destroyed && !c._awoken && c.gameObject.activeInHierarchy) Awake(c);
            }
            SceneManager.RaiseSceneLoaded(new Scene(name));
        }

        internal static AsyncOperation RequestLoad(string name)
        {
            var op = new AsyncOperation();
            _pendingLoad = (name, op);
            return op;
        }

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Step(float deltaTime)
        {
            FrameCount++;
            Time.Advance(deltaTime);
            InputSystem.InputState.BeginFrame();

            RunStarts();
            foreach (Behaviour b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled) SendMessage(b, "Update");
            RunStarts();
            ResumeCoroutines();
            UIElements.UIToolkitHost.Tick();
            foreach (Behaviour b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled) SendMessage(b, "LateUpdate");
            RunOnGUI();

            ProcessDestroys();
            if (_pendingLoad is { } load)
            {
                _pendingLoad = null;
                LoadScene(load.name);
                load.op._isDone = true;
            }
            InputSystem.InputState.EndFrame();
        }

        /// <summary>Destroys everything and clears all engine state (tests start from here).</summary>
        public static void Reset()
        {
            foreach (GameObject go in _objects.ToArray())
                if (!go._destroyed && go.transform.parent == null) DestroyNow(go);
            _objects.Clear(); _behaviours.Clear(); _coroutines.Clear(); _pendingDestroy.Clear();
            _sceneBuilders.Clear();
            _pendingLoad = null; _deferredAwake = null;
            ActiveScene = ""; FrameCount = 0; CoroutineSteps = 0;
            Time.Reset();
            Resources.UnloadAll();
            SceneManager.ClearHandlers();
            InputSystem.InputState.Reset();
            GUIHost.Reset();
            UIElements.UIToolkitHost.Reset();
        }

        // ---------------------------------------------------------------- registry

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in _objects.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (Component c in go._components.ToArray())
                    if (!c._destroyed && c is T t && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return t;
            }
        }

        // ---------------------------------------------------------------- components

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"AddComponent: '{type.Name}' is not a concrete Component.");
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
            {
                Type needed = req.m_Type0;
                if (needed == typeof(RectTransform)) { MakeRectTransform(go); continue; }
                if (go.GetComponent(needed) == null) AddComponent(go, needed);
            }
            if (type == typeof(RectTransform)) { MakeRectTransform(go); return go.transform; }

            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = go;
            go._components.Add(c);
            if (c is Behaviour b) _behaviours.Add(b);
            if (go.activeInHierarchy)
            {
                if (_deferredAwake != null) _deferredAwake.Add(c);
                else Awake(c);
            }
            return c;
        }

        private static void MakeRectTransform(GameObject go)
        {
            Transform old = go.transform;
            if (old is RectTransform) return;
            var rt = new RectTransform { _gameObject = go };
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            foreach (Transform child in old._children) { child._parent = rt; rt._children.Add(child); }
            go._components[go._components.IndexOf(old)] = rt;
            go._transform = rt;
        }

        private static void Awake(Component c)
        {
            c._awoken = true;
            SendMessage(c, "Awake");
            if (c is Behaviour b && b.enabled && !b._enabledCalled && !b._destroyed && b.gameObject.activeInHierarchy)
                Enable(b);
        }

        private static void Enable(Behaviour b)
        {
            b._enabledCalled = true;
            SendMessage(b, "OnEnable");
        }

        private static void Disable(Behaviour b)
        {
            b._enabledCalled = false;
            SendMessage(b, "OnDisable");
        }

        internal static void OnBehaviourEnabledChanged(Behaviour b)
        {
            if (b._gameObject == null || b._destroyed || !b._gameObject.activeInHierarchy) return;
            if (!b._awoken) { if (_deferredAwake == null) Awake(b); return; }
            if (b.enabled && !b._enabledCalled) Enable(b);
            else if (!b.enabled && b._enabledCalled) Disable(b);
        }

        internal static void OnActiveChanged(GameObject go, bool active)
        {
            if (go._destroyed) return;
            foreach (Component c in go._components.ToArray())
            {
                if (c._destroyed) continue;
                if (active)
                {
                    if (!c._awoken) { if (_deferredAwake != null) _deferredAwake.Add(c); else Awake(c); }
                    else if (c is Behaviour b && b.enabled && !b._enabledCalled) Enable(b);
                }
                else
                {
                    if (c is Behaviour b && b._enabledCalled) Disable(b);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (Transform child in go.transform._children.ToArray())
                if (child.gameObject._activeSelf) OnActiveChanged(child.gameObject, active);
        }

        // ---------------------------------------------------------------- destroy

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj is Transform) throw new InvalidOperationException("Destroying the transform component is not allowed.");
            _pendingDestroy.Add((obj, Time.time + delay));
        }

        private static void ProcessDestroys()
        {
            var due = _pendingDestroy.Where(p => p.at <= Time.time).ToList();
            _pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due)
                if (!obj._destroyed) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    if (go._destroyed) return;
                    bool active = go.activeInHierarchy;
                    foreach (Transform child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go._components.ToArray()) DestroyComponent(c, active);
                    go.transform._parent?._children.Remove(go.transform);
                    go._destroyed = true;
                    _objects.Remove(go);
                    break;
                case Component c:
                    if (c is Transform) { DestroyNow(c.gameObject); return; }
                    DestroyComponent(c, c.gameObject.activeInHierarchy);
                    c.gameObject._components.Remove(c);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c._destroyed) return;
            if (c is Behaviour b && b._enabledCalled && active) Disable(b);
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            if (c._awoken) SendMessage(c, "OnDestroy");
            c._destroyed = true;
            if (c is Behaviour beh) _behaviours.Remove(beh);
        }

        // ---------------------------------------------------------------- instantiate

        internal static Object Instantiate(Object original, Transform parent)
        {
            if (original is GameObject go)
            {
                var map = new Dictionary<Object, Object>();
                GameObject clone = CloneHierarchy(go, map);
                clone.name = go.name + "(Clone)";
                foreach (Object o in map.Values) Remap(o, map);
                clone._activeSelf = false;
                clone.transform.SetParent(parent, false);
                if (go._activeSelf) clone.SetActive(true);
                return clone;
            }
            if (original is Component comp)
                return ((GameObject)Instantiate(comp.gameObject, parent)).GetComponent(comp.GetType());
            var copy = (Object)MemberwiseCopy(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            dst._activeSelf = src._activeSelf;
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            if (src.transform is RectTransform) MakeRectTransform(dst);
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                // The clone gets every field of the original, including private fields without
                // SerializeField. Unity's Instantiate copies only serialized fields, so in Unity
                // those other fields start at their initial values in the clone.
                var copy = (Component)MemberwiseCopy(c);
                copy._gameObject = dst;
                copy._awoken = copy._started = copy._enabledCalled = false;
                if (copy is MonoBehaviour mb) mb._coroutines.Clear();
                dst._components.Add(copy);
                if (copy is Behaviour b) _behaviours.Add(b);
                map[c] = copy;
            }
            foreach (Transform child in src.transform._children)
            {
                GameObject cc = CloneHierarchy(child.gameObject, map);
                cc.transform._parent = dst.transform;
                dst.transform._children.Add(cc.transform);
            }
            return dst;
        }

        private static readonly MethodInfo _memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCopy(object o)
        {
            object copy = _memberwiseClone.Invoke(o, null);
            if (copy is MonoBehaviour mb)
                typeof(MonoBehaviour).GetField("_coroutines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mb, new List<Coroutine>());
            return copy;
        }

        /// <summary>Points the clone's references to objects inside the cloned hierarchy at their clones.</summary>
        private static void Remap(Object o, Dictionary<Object, Object> map)
        {
            if (o is GameObject || o is Transform) return;
            // Only fields that hold an Object directly are pointed at clones. Unity also remaps
            // serialized references inside arrays and lists, but here such elements keep pointing
            // at the originals.
            for (Type t = o.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(o) is Object v && map.TryGetValue(v, out Object mapped))
                    f.SetValue(o, mapped);
        }

        // ---------------------------------------------------------------- messages

        internal static void SendMessage(object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m != null) Invoke(m, target);
        }

        internal static bool HasMessage(Type type, string message) => FindMessage(type, message) != null;

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (_messages.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return _messages[(type, message)] = m;
        }

        private static void Invoke(MethodInfo m, object target)
        {
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static void RunStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                Behaviour[] pending = _behaviours.Where(b => b._awoken && !b._started && b.isActiveAndEnabled).ToArray();
                if (pending.Length == 0) return;
                foreach (Behaviour b in pending)
                {
                    if (b._started || !b.isActiveAndEnabled) continue;
                    b._started = true;
                    SendMessage(b, "Start");
                }
            }
        }

        private static void RunOnGUI()
        {
            MonoBehaviour[] withGui = _behaviours.OfType<MonoBehaviour>()
                .Where(b => b.isActiveAndEnabled && HasMessage(b.GetType(), "OnGUI")).ToArray();
            // This loop sends no Layout event of its own. Unity sends OnGUI a Layout event before
            // each input event and before Repaint.
            GUIHost.BeginFrame();
            foreach (Event e in GUIHost.TakeInput())
            {
                Event.current = e;
                foreach (MonoBehaviour b in withGui)
                {
                    if (e.type == EventType.Used) break;
                    if (b.isActiveAndEnabled) SendMessage(b, "OnGUI");
                }
            }
            Event.current = new Event { type = EventType.Repaint, mousePosition = GUIHost.MousePosition };
            GUIHost.Recording = true;
            foreach (MonoBehaviour b in withGui)
                if (b.isActiveAndEnabled) SendMessage(b, "OnGUI");
            GUIHost.Recording = false;
        }

        // ---------------------------------------------------------------- coroutines

        internal static void StartCoroutine(Coroutine co)
        {
            _coroutines.Add(co);
            co.MoveNext();
            if (co.Finished) _coroutines.Remove(co);
        }

        private static void ResumeCoroutines()
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Finished) { _coroutines.Remove(co); continue; }
                if (co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy) { co.Stop(); _coroutines.Remove(co); continue; }
                if (co.LastStepFrame >= FrameCount) continue;
                if (co.Ready()) { co.MoveNext(); CoroutineSteps++; }
                if (co.Finished) _coroutines.Remove(co);
            }
        }
    }
}
