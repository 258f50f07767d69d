using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Placeholder-VFX data for a melee swing: the sounds played on swing and on impact, and the
    /// color and size of the slash effect.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/SwingVfxSO")]
    public class SwingVfxSO : ScriptableObject
    {
        [Header("Sound")]
        public string OnSwingSfxId;   // played when the swing starts
        public string OnHitSfxId;     // played on impact

        [Header("Look")]
        public Color Color = new Color(1f, 0.85f, 0.3f);
        [Min(0.1f)] public float Size = 1f;
    }
}
