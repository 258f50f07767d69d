// Stand-in for Unity: renderers, materials, shaders, textures, sprites and meshes. They hold their values and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    /// <summary>
    /// A shader by name. <see cref="Find"/> always answers with a placeholder of that name (the same
    /// object for the same name), since no shader exists to look for.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly object _lock = new object();

        private Shader()
        {
        }

        /// <summary>The placeholder shader called <paramref name="name"/>.</summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (_lock)
            {
                if (!_byName.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader { name = name };
                    _byName[name] = shader;
                }
                return shader;
            }
        }

        /// <summary>A stable id for a shader property name (the same name gives the same id in every run).</summary>
        public static int PropertyToID(string name)
        {
            return StableHash(name ?? "");
        }

        /// <summary>FNV-1a over the UTF-16 code units: deterministic across processes, unlike string.GetHashCode.</summary>
        internal static int StableHash(string s)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in s)
                {
                    h ^= c;
                    h *= 16777619;
                }
                return (int)h;
            }
        }
    }

    /// <summary>A material: its shader, colors, floats, textures, keywords and tags, held by property id.</summary>
    public class Material : Object
    {
        private static readonly int _colorId = Shader.PropertyToID("_Color");

        private Shader _shader;
        private int _renderQueue = -1;
        // Copy-on-write: Instantiate copies Objects field by field, so a copy must not write into the
        // original's collections. _owner tells whether these collections are this material's own.
        private object _owner;
        private Dictionary<int, object> _properties = new Dictionary<int, object>();
        private HashSet<string> _keywords = new HashSet<string>(StringComparer.Ordinal);
        private Dictionary<string, string> _tags = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>A blank material (placeholder for an asset with no file).</summary>
        public Material()
        {
            _owner = this;
        }

        public Material(Shader shader) : this()
        {
            _shader = shader;
        }

        /// <summary>A copy of <paramref name="source"/>: shader, values, keywords and name.</summary>
        public Material(Material source) : this()
        {
            if (source == null)
            {
                return;
            }
            name = source.name;
            hideFlags = source.hideFlags;
            _shader = source._shader;
            _renderQueue = source._renderQueue;
            _properties = new Dictionary<int, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords, StringComparer.Ordinal);
            _tags = new Dictionary<string, string>(source._tags, StringComparer.Ordinal);
        }

        public Shader shader
        {
            get => _shader;
            set => _shader = value;
        }

        /// <summary>The main color (the "_Color" property); white until set.</summary>
        public Color color
        {
            get => _properties.TryGetValue(_colorId, out object v) && v is Color c ? c : Color.white;
            set => Set(_colorId, value);
        }

        /// <summary>The render queue; the shader's (geometry, 2000) until set.</summary>
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : 2000;
            set => _renderQueue = value;
        }

        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);

        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => Set(nameID, value);

        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value);

        /// <summary>Whether the property was given a value (a placeholder shader declares none of its own).</summary>
        public bool HasProperty(string name) => _properties.ContainsKey(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword)
        {
            Own();
            _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            Own();
            _keywords.Remove(keyword);
        }

        public void SetOverrideTag(string tag, string val)
        {
            Own();
            _tags[tag] = val;
        }

        private void Set(int id, object value)
        {
            Own();
            _properties[id] = value;
        }

        private void Own()
        {
            if (ReferenceEquals(_owner, this))
            {
                return;
            }
            _properties = new Dictionary<int, object>(_properties);
            _keywords = new HashSet<string>(_keywords, StringComparer.Ordinal);
            _tags = new Dictionary<string, string>(_tags, StringComparer.Ordinal);
            _owner = this;
        }
    }

    /// <summary>Per-renderer property overrides, held by property id.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> _values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => _values[nameID] = value;

        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;

        public void Clear() => _values.Clear();
    }

    public class Texture : Object
    {
        private readonly int _width, _height;

        /// <summary>A blank 1×1 texture (placeholder for an asset with no file).</summary>
        public Texture() : this(1, 1)
        {
        }

        internal Texture(int width, int height)
        {
            _width = Math.Max(0, width);
            _height = Math.Max(0, height);
        }

        public virtual int width => _width;

        public virtual int height => _height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A texture whose pixels are held in memory (SetPixel, then Apply).</summary>
    public sealed class Texture2D : Texture
    {
        private static Texture2D _white, _black;

        private object _owner;
        private Color[] _pixels;

        /// <summary>A blank 1×1 texture (placeholder for an asset with no file).</summary>
        public Texture2D() : this(1, 1, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            _owner = this;
            _pixels = new Color[Math.Max(0, width) * Math.Max(0, height)];
        }

        /// <summary>A small all-white texture, shared.</summary>
        public static Texture2D whiteTexture => _white ??= Filled("UnityWhite", Color.white);

        /// <summary>A small all-black texture, shared.</summary>
        public static Texture2D blackTexture => _black ??= Filled("UnityBlack", Color.black);

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            if (!ReferenceEquals(_owner, this))
            {
                _pixels = (Color[])_pixels.Clone();
                _owner = this;
            }
            _pixels[y * width + x] = color;
        }

        /// <summary>Uploads the pixels to the GPU in Unity; here they are already where they stay.</summary>
        public void Apply()
        {
        }

        private static Texture2D Filled(string name, Color color)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t._pixels.Length; i++)
            {
                t._pixels[i] = color;
            }
            return t;
        }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Base of everything that would draw. Its bounds are the object's world box (position and scale);
    /// <see cref="material"/> makes the renderer its own copy of the shared material on first use, as Unity does.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _sharedMaterials = new Material[0];
        private Material _instance;
        private Dictionary<int, object> _block;

        public bool enabled { get; set; } = true;

        /// <summary>World-space box: centred on the transform's position, as large as its world scale.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                if (t == null)
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                Vector3 s = t.lossyScale;
                return new Bounds(t.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set
            {
                Material[] mats = _sharedMaterials.Length > 0 ? (Material[])_sharedMaterials.Clone() : new Material[1];
                mats[0] = value;
                _sharedMaterials = mats;
            }
        }

        /// <summary>A copy of the material slots; assigning replaces them.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set => _sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>
        /// This renderer's own material: on first access a copy of the shared material (or of a default
        /// material when there is none) replaces it, and later accesses return that copy.
        /// </summary>
        public Material material
        {
            get
            {
                Material current = sharedMaterial;
                if (current != null && ReferenceEquals(current, _instance))
                {
                    return current;
                }
                Material copy = current != null
                    ? new Material(current)
                    : new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                copy.name = copy.name + " (Instance)";
                _instance = copy;
                sharedMaterial = copy;
                return copy;
            }
            set => sharedMaterial = value;
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public uint renderingLayerMask { get; set; } = 1;

        /// <summary>Stores a copy of the block's values (an empty block clears the overrides).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties != null && properties._values.Count > 0
                ? new Dictionary<int, object>(properties._values)
                : null;
        }

        /// <summary>Fills <paramref name="properties"/> with this renderer's overrides (replacing what it held).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                return;
            }
            properties._values = _block != null ? new Dictionary<int, object>(_block) : new Dictionary<int, object>();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public int numCapVertices { get; set; }

        public bool autodestruct { get; set; }

        public bool emitting { get; set; } = true;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>A URP decal: holds its material, size and rendering layers.</summary>
    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public uint renderingLayerMask { get; set; } = 1;
    }
}
