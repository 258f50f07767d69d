/*
 * On enable, each assigned slider gets a fixed range, is set to the current GameSettings value,
 * and gets a listener. Moving a slider writes that setting and then refreshes every label. Any
 * slider or label left unassigned is skipped, so a host can leave out controls it does not need.
 */
using Phalanx.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Phalanx.UI
{
    /// <summary>
    /// Options popup. Binds the sliders straight onto GameSettings.
    ///
    /// Reusable beyond main menu: reads GameSettings on enable, so it reflects the real current state
    /// wherever it opens instead of each host re‑deriving what to show.
    /// </summary>
    public class OptionsMenu : MonoBehaviour
    {
        [Header("Difficulty")]
        [SerializeField] Slider _difficultySlider;
        [SerializeField] TMP_Text _difficultyLabel;

        [Header("Volume (0..1)")]
        [SerializeField] Slider _masterSlider;
        [SerializeField] TMP_Text _masterLabel;
        [SerializeField] Slider _musicSlider;
        [SerializeField] TMP_Text _musicLabel;
        [SerializeField] Slider _sfxSlider;
        [SerializeField] TMP_Text _sfxLabel;

        void OnEnable()
        {
            if (_difficultySlider != null)
            {
                // The range is set before the value because the slider clamps to its range; with
                // the default 0..1 range, a stored difficulty of 1.5 would become 1.
                _difficultySlider.minValue = 0.5f;
                _difficultySlider.maxValue = 2f;
                _difficultySlider.SetValueWithoutNotify(GameSettings.Difficulty);
                _difficultySlider.onValueChanged.AddListener(OnDifficultyChanged);
            }

            WireVolume(_masterSlider, GameSettings.MasterVolume, OnMasterChanged);
            WireVolume(_musicSlider, GameSettings.MusicVolume, OnMusicChanged);
            WireVolume(_sfxSlider, GameSettings.SfxVolume, OnSfxChanged);

            UpdateLabels();
        }

        void OnDisable()
        {
            // OnEnable adds these handlers again each time the popup opens; without removing them
            // here, each reopen would stack another copy, and one drag would write the setting
            // repeatedly.
            if (_difficultySlider != null) _difficultySlider.onValueChanged.RemoveListener(OnDifficultyChanged);
            if (_masterSlider != null) _masterSlider.onValueChanged.RemoveListener(OnMasterChanged);
            if (_musicSlider != null) _musicSlider.onValueChanged.RemoveListener(OnMusicChanged);
            if (_sfxSlider != null) _sfxSlider.onValueChanged.RemoveListener(OnSfxChanged);
        }

        /// <summary>
        /// Shared setup for the three volume sliders, which all use the 0..1 range; a null slider
        /// means that control is absent.
        /// </summary>
        static void WireVolume(Slider slider, float current, UnityEngine.Events.UnityAction<float> handler)
        {
            if (slider == null) return;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.SetValueWithoutNotify(current);
            slider.onValueChanged.AddListener(handler);
        }

        /// <summary>
        /// Labels are rebuilt from GameSettings rather than from v, so they show what the setting
        /// holds after the assignment.
        /// </summary>
        void OnDifficultyChanged(float v) { GameSettings.Difficulty = v; UpdateLabels(); }
        void OnMasterChanged(float v) { GameSettings.MasterVolume = v; UpdateLabels(); }
        void OnMusicChanged(float v) { GameSettings.MusicVolume = v; UpdateLabels(); }
        void OnSfxChanged(float v) { GameSettings.SfxVolume = v; UpdateLabels(); }

        void UpdateLabels()
        {
            if (_difficultyLabel != null)
                _difficultyLabel.text = $"Difficulty  {GameSettings.Difficulty:0.0}x";
            if (_masterLabel != null)
                _masterLabel.text = $"Master  {GameSettings.MasterVolume * 100f:0}%";
            if (_musicLabel != null)
                _musicLabel.text = $"Music  {GameSettings.MusicVolume * 100f:0}%";
            if (_sfxLabel != null)
                _sfxLabel.text = $"SFX  {GameSettings.SfxVolume * 100f:0}%";
        }
    }
}
