// Stand-in for Unity: the Animator and its controller types. Parameters hold their values; no clip plays.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { LeftHand = 17, RightHand = 18 }

    public class Motion : Object
    {
    }

    /// <summary>An animation clip (a placeholder: it has no curves).</summary>
    public sealed class AnimationClip : Motion
    {
    }

    /// <summary>An animator controller; the stand-in's has no states and no clips.</summary>
    public class RuntimeAnimatorController : Object
    {
        public virtual AnimationClip[] animationClips => new AnimationClip[0];
    }

    /// <summary>A controller that swaps some of its base controller's clips for others.</summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly RuntimeAnimatorController _controller;
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            _controller = controller;
        }

        /// <summary>The clip that plays in place of <paramref name="name"/> (the original when not overridden).</summary>
        public AnimationClip this[AnimationClip name]
        {
            get => name != null && _overrides.TryGetValue(name, out AnimationClip clip) && clip != null ? clip : name;
            set
            {
                if (name != null)
                {
                    _overrides[name] = value;
                }
            }
        }

        /// <summary>The base controller's clips, with the overrides applied.</summary>
        public override AnimationClip[] animationClips
        {
            get
            {
                AnimationClip[] clips = _controller != null ? _controller.animationClips : new AnimationClip[0];
                for (int i = 0; i < clips.Length; i++)
                {
                    clips[i] = this[clips[i]];
                }
                return clips;
            }
        }
    }

    /// <summary>A parameter of the animator (name and hash).</summary>
    public class AnimatorControllerParameter
    {
        internal int? _nameHash;

        public string name { get; set; } = "";

        public int nameHash => _nameHash ?? Animator.StringToHash(name);
    }

    /// <summary>
    /// The state a layer is in. With no clips to play, a state is over as soon as it is entered:
    /// its normalized time is 1.
    /// </summary>
    public struct AnimatorStateInfo
    {
        internal int _fullPathHash;
        internal float _normalizedTime;

        public int fullPathHash => _fullPathHash;

        public float normalizedTime => _normalizedTime;
    }

    /// <summary>
    /// An animator without a state machine to run: it holds the parameter values it is given, never
    /// transitions, and reports every layer in one finished state. It has no humanoid skeleton.
    /// </summary>
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private static readonly object _lock = new object();

        // Copy-on-write (Instantiate copies components field by field): a clone takes its own copy on first write.
        private object _owner;
        private Dictionary<int, object> _values = new Dictionary<int, object>();

        public Animator()
        {
            _owner = this;
        }

        /// <summary>A stable hash of a parameter or state name (the same in every run).</summary>
        public static int StringToHash(string name)
        {
            name ??= "";
            int hash = Shader.StableHash(name);
            lock (_lock)
            {
                _names[hash] = name;
            }
            return hash;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed { get; set; } = 1f;

        public bool applyRootMotion { get; set; }

        public bool isHuman => false;

        /// <summary>The parameters given a value so far (SetBool/SetFloat/SetTrigger), in the order first set.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var result = new List<AnimatorControllerParameter>();
                foreach (int hash in _values.Keys)
                {
                    string name;
                    lock (_lock)
                    {
                        _names.TryGetValue(hash, out name);
                    }
                    result.Add(new AnimatorControllerParameter { name = name ?? "", _nameHash = hash });
                }
                return result.ToArray();
            }
        }

        public void SetBool(int id, bool value) => Set(id, value);

        public void SetFloat(int id, float value) => Set(id, value);

        public void SetTrigger(int id) => Set(id, true);

        /// <summary>The one state every layer is in: already played to its end (normalized time 1).</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { _fullPathHash = 0, _normalizedTime = 1f };

        public bool IsInTransition(int layerIndex) => false;

        /// <summary>No humanoid skeleton: no bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        private void Set(int id, object value)
        {
            if (!ReferenceEquals(_owner, this))
            {
                _values = new Dictionary<int, object>(_values);
                _owner = this;
            }
            _values[id] = value;
        }
    }
}
