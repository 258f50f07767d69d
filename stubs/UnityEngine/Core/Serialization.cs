// Stand-in for Unity: Resources.Load and JsonUtility, reading JSON by Unity's serialization rules (through Newtonsoft.Json).
//   - serialized: public fields and [SerializeField] fields (not static, const, readonly or [NonSerialized]);
//   - a field of a UnityEngine.Object type holds the Resources path of another asset (loaded once, cached by path);
//   - [SerializeReference] fields and asset files name their concrete type in "$type" (full or simple class name);
//   - as in Unity, loaded arrays/lists are never null, strings are "" and nested [Serializable] objects exist;
//   - a VisualTreeAsset is read from <path>.uxml and a StyleSheet from <path>.uss;
//   - art with no file (Sprite, Texture2D, Material, AudioClip…) is a blank placeholder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The Resources folder: beside the game's assemblies.</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        internal static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            if (_cache.TryGetValue(path, out Object cached) && cached != null)
                return type.IsInstanceOfType(cached) ? cached : null;

            // Unity's Resources.Load gives null when no asset exists at the path; here an
            // engine-side art type with no file still yields a new blank instance, named and
            // cached like a loaded one.
            Object asset = null;
            string json = Path.Combine(Root, path + ".json");
            string uxml = Path.Combine(Root, path + ".uxml"), uss = Path.Combine(Root, path + ".uss");
            if (typeof(UIElements.VisualTreeAsset).IsAssignableFrom(type) && File.Exists(uxml))
                asset = UIElements.VisualTreeAsset.FromUxml(File.ReadAllText(uxml),
                    src => File.ReadAllText(Path.Combine(Path.GetDirectoryName(uxml), src)));
            else if (typeof(UIElements.StyleSheet).IsAssignableFrom(type) && File.Exists(uss))
                asset = UIElements.StyleSheet.FromUss(File.ReadAllText(uss));
            else if (File.Exists(json))
            {
                JObject data = JObject.Parse(File.ReadAllText(json));
                Type concrete = UnitySerializer.TypeOf(data, type);
                if (concrete == null || !typeof(Object).IsAssignableFrom(concrete) || concrete.IsAbstract) return null;
                asset = (Object)Activator.CreateInstance(concrete, true);
                asset.name = Path.GetFileName(path);
                _cache[path] = asset;   // before populating: assets may refer to each other
                UnitySerializer.Populate(data, asset);
                if (asset is ScriptableObject)
                {
                    Engine.SendMessage(asset, "Awake");
                    Engine.SendMessage(asset, "OnEnable");
                }
            }
            else if (IsArt(type))
                asset = (Object)Activator.CreateInstance(type, true);
            if (asset == null) return null;
            asset.name = Path.GetFileName(path);
            _cache[path] = asset;
            return type.IsInstanceOfType(asset) ? asset : null;
        }

        /// <summary>Engine-side asset types (textures, sprites, materials, clips…): blank when the file is missing.</summary>
        private static bool IsArt(Type type) =>
            type.Assembly == typeof(Object).Assembly && !type.IsAbstract
            && type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type);

        internal static void UnloadAll() => _cache.Clear();
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            object obj = typeof(ScriptableObject).IsAssignableFrom(typeof(T)) || typeof(Component).IsAssignableFrom(typeof(T))
                ? throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + typeof(T).Name + ".'")
                : Activator.CreateInstance(typeof(T), true);
            UnitySerializer.Populate(JObject.Parse(json), obj);
            return (T)obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite) =>
            UnitySerializer.Populate(JObject.Parse(json), objectToOverwrite);
    }

    internal static class UnitySerializer
    {
        /// <summary>
        /// StringEnumConverter lets enum fields be read from names as well as numbers; Unity's
        /// JsonUtility stores and reads enums as integers.
        /// </summary>
        private static readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            Converters = { new StringEnumConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        });

        internal static void Populate(JObject data, object target)
        {
            data.Remove("$type");
            using (JsonReader reader = data.CreateReader()) _serializer.Populate(reader, target);
            Normalize(target, 0);
        }

        /// <summary>The "$type" an object names, or the declared type.</summary>
        internal static Type TypeOf(JObject data, Type declared)
        {
            string name = (string)data["$type"];
            if (string.IsNullOrEmpty(name)) return declared;
            Type t = FindType(name);
            return t != null && declared.IsAssignableFrom(t) ? t : null;
        }

        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private static Type FindType(string name)
        {
            if (_types.TryGetValue(name, out Type t)) return t;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                t = types.FirstOrDefault(x => x.FullName == name) ?? types.FirstOrDefault(x => x.Name == name);
                if (t != null) break;
            }
            return _types[name] = t;
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t.Assembly != typeof(Object).Assembly; t = t.BaseType) chain.Insert(0, t);
            if (type.Assembly == typeof(Object).Assembly) chain.Add(type);
            foreach (Type t in chain)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Auto-property backing fields (names containing '<') are skipped even when marked
                // [field: SerializeField], which Unity does serialize; fields are also not
                // filtered by type, so a public Dictionary field is filled from JSON where Unity
                // would leave it alone.
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.Name.Contains('<')) continue;
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                yield return f;
            }
        }

        private static bool IsPlainSerializable(Type t) =>
            !t.IsAbstract && !t.IsInterface && !typeof(Object).IsAssignableFrom(t) && t.GetCustomAttribute<SerializableAttribute>() != null
            && t.Assembly != typeof(object).Assembly;

        /// <summary>Unity never leaves a loaded array, list, string or nested serializable object null.</summary>
        private static void Normalize(object target, int depth)
        {
            // An object reached at depth 8, eight nested objects below the root, is not
            // normalized, so its null strings, arrays and lists stay null; Unity fills these in
            // down to its serialization depth limit of 10.
            if (target == null || depth > 7) return;
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                Type ft = f.FieldType;
                object v = f.GetValue(target);
                bool byRef = f.GetCustomAttribute<SerializeReference>() != null;
                if (ft == typeof(string)) { if (v == null) f.SetValue(target, ""); }
                else if (ft.IsArray)
                {
                    if (v == null) f.SetValue(target, v = Array.CreateInstance(ft.GetElementType(), 0));
                    if (!byRef && IsPlainSerializable(ft.GetElementType()))
                        foreach (object item in (Array)v) Normalize(item, depth + 1);
                }
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                {
                    if (v == null) f.SetValue(target, v = Activator.CreateInstance(ft));
                    if (!byRef && IsPlainSerializable(ft.GetGenericArguments()[0]))
                        foreach (object item in (IList)v) Normalize(item, depth + 1);
                }
                else if (!byRef && IsPlainSerializable(ft))
                {
                    if (v == null && !ft.IsValueType) f.SetValue(target, v = Activator.CreateInstance(ft, true));
                    if (!ft.IsValueType) Normalize(v, depth + 1);
                }
            }
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (objectType.Assembly == typeof(Object).Assembly && objectType.IsValueType)
                    return objectType.GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>()
                        .Concat(objectType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
                        .ToList();
                return SerializedFields(objectType).Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                Type t = p.PropertyType;
                Type element = t.IsArray ? t.GetElementType()
                    : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
                bool byRef = member.GetCustomAttribute<SerializeReference>() != null;
                if (typeof(Object).IsAssignableFrom(t)) p.Converter = new AssetReferenceConverter();
                else if (element != null && typeof(Object).IsAssignableFrom(element)) p.ItemConverter = new AssetReferenceConverter();
                else if (byRef && element != null) p.ItemConverter = new TypedReferenceConverter();
                else if (byRef) p.Converter = new TypedReferenceConverter();
                return p;
            }
        }

        /// <summary>An asset field: the JSON holds the asset's Resources path.</summary>
        private sealed class AssetReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override bool CanWrite => false;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
            /// <summary>
            /// Unity's JsonUtility writes an object reference as an instance ID; here the JSON
            /// value is a Resources path string loaded through Resources.Load, and a missing asset
            /// gives null with a warning.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                string path = (string)reader.Value;
                Object asset = Resources.Load(path, objectType);
                if (asset == null && !string.IsNullOrEmpty(path))
                    Debug.LogWarning($"Missing asset '{path}' ({objectType.Name}).");
                return asset;
            }
        }

        /// <summary>A [SerializeReference] value: an object with its concrete class in "$type".</summary>
        private sealed class TypedReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => true;
            public override bool CanWrite => false;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                JObject data = JObject.Load(reader);
                Type concrete = TypeOf(data, objectType);
                if (concrete == null || concrete.IsAbstract)
                    throw new JsonSerializationException($"[SerializeReference] value names no concrete {objectType.Name}: '{data["$type"]}'.");
                object value = Activator.CreateInstance(concrete, true);
                Populate(data, value);
                return value;
            }
        }
    }
}
