using Phalanx.Core;
using UnityEngine;

namespace Phalanx.Audio
{
    /// <summary>
    /// Plays sound effects by id (clip Resources/Audio/Sfx/&lt;id&gt;) at the player's
    /// master × SFX volume. Lives on the persistent _Managers object; a duplicate
    /// destroys itself.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        private AudioSource _sfx;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            _sfx = GetComponent<AudioSource>();
        }

        /// <summary>Play a one-shot sound effect ("menu.select", "level.up", …).</summary>
        public void PlaySfx(string sfxId)
        {
            if (string.IsNullOrEmpty(sfxId)) return;
            AudioClip clip = Resources.Load<AudioClip>("Audio/Sfx/" + sfxId);
            if (clip != null) _sfx.PlayOneShot(clip, GameSettings.MasterVolume * GameSettings.SfxVolume);
        }
    }
}
