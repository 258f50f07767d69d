// Stand-in for Unity: audio sources and clips. No sound is made.
namespace UnityEngine
{
    /// <summary>An audio clip (a placeholder: it has no samples).</summary>
    public sealed class AudioClip : Object
    {
    }

    /// <summary>A sound source.</summary>
    public class AudioSource : Behaviour
    {
        /// <summary>Plays a clip once (nothing to hear).</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
        }
    }
}
