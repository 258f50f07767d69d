using UnityEngine;

namespace Phalanx.Units
{
    // Attack-animation library: a default attack clip plus per-weapon-class attack
    // overrides. Loaded from Resources at ResourcePath.
    public class WeaponAnimSet : ScriptableObject
    {
        public const string ResourcePath = "WeaponAnimSet";

        public AnimationClip DefaultAttack;

        [System.Serializable]
        public struct Entry
        {
            // Class = the weapon animation class this entry applies to; AttackAlt is an
            // optional second swing.
            public WeaponAnimClass Class;
            public AnimationClip Attack;
            public AnimationClip AttackAlt;
        }
        public Entry[] Attacks;
        public AnimationClip AttackFor(WeaponAnimClass weaponClass)
        {
            if (Attacks != null)
                foreach (var e in Attacks)
                    if (e.Class == weaponClass && e.Attack != null) return e.Attack;
            return null;
        }
        public AnimationClip AttackAltFor(WeaponAnimClass weaponClass)
        {
            if (Attacks != null)
                foreach (var e in Attacks)
                    if (e.Class == weaponClass) return e.AttackAlt;
            return null;
        }
    }
}
