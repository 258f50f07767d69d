using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Base passive asset. EffectId is the explicit Id, falling back to the
    /// asset name when unset.
    ///
    /// CreateEffect() returns a FRESH effect INSTANCE per call. State lives on
    /// the returned PassiveEffect instance, never on the SO.
    /// </summary>
    public abstract class PassiveSO : ScriptableObject
    {
        public string Id;
        public string DisplayName;
        [TextArea(2, 4)] public string Description;
        [Min(0)] public int Cost = 1;

        public abstract PassiveEffect CreateEffect();

        /// <summary>Whether this passive grants dual wielding; false by default.</summary>
        public virtual bool GrantsDualWield => false;

        protected string EffectId => !string.IsNullOrEmpty(Id) ? Id : name;

        /// <summary>The bookkeeping key for a held passive: its persistent Id,
        /// falling back to the asset name for passives without one (the same
        /// rule as <see cref="AbilityData.Id"/>).</summary>
        public string Key => !string.IsNullOrEmpty(Id) ? Id : name;

    }
}
