/*
 * Editor-creatable asset pairing element flags with a display name and icon.
 */
using UnityEngine;

namespace Phalanx.Units
{
    [CreateAssetMenu(menuName = "Phalanx/DamageType")]
    public class DamageTypeSO : ScriptableObject
    {
        public ElementFlags Element;
        public string DisplayName;
        public Sprite Icon;
    }
}
