// Stand-in for Unity: audio sources and clips. Play/Stop are recorded; no sound is made.
namespace UnityEngine
{
    /// <summary>An audio clip (a placeholder: it has no samples).</summary>
    public sealed class AudioClip : Object
    {
    }

    /// <summary>
    /// A sound source. <see cref="isPlaying"/> is true from <see cref="Play"/> (with a clip, while the
    /// source is enabled on an active GameObject) until <see cref="Stop"/> or until the source is disabled;
    /// clips have no length here, so nothing ends by itself.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _volume = 1f;

        public AudioClip clip { get; set; }

        /// <summary>Volume in [0, 1].</summary>
        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public bool loop { get; set; }

        public bool isPlaying => _playing && clip != null && isActiveAndEnabled;

        public void Play()
        {
            _playing = clip != null && isActiveAndEnabled;
        }

        public void Stop()
        {
            _playing = false;
        }

        // Disabling the source (or its GameObject) stops it, as in Unity.
        private void OnDisable()
        {
            _playing = false;
        }

        /// <summary>Plays a clip once over whatever the source plays (nothing to hear; <see cref="isPlaying"/> is not affected).</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
        }
    }
}
