/*
 * Asset created from the editor menu that holds one battle's dialogue lines; the director skips
 * null entries.
 */
using UnityEngine;

namespace Phalanx.Dialogue
{
    [CreateAssetMenu(menuName = "Phalanx/DialogueSet")]
    public class DialogueSetSO : ScriptableObject
    {
        public DialogueLine[] Lines;
    }
}
