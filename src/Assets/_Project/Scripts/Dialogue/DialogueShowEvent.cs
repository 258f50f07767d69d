/*
 * Payloads for the dialogue box: the first carries a line's speaker, portrait, text and narration
 * flag, and the empty one is published once the director's queue has drained.
 */
using UnityEngine;

namespace Phalanx.Dialogue
{
    public readonly struct DialogueShowEvent
    {
        public readonly string Speaker;
        public readonly Sprite Portrait;
        public readonly string Text;
        public readonly bool Roleplay;

        /// <summary>
        /// Roleplay defaults to false, so ordinary spoken lines can omit it.
        /// </summary>
        public DialogueShowEvent(string speaker, Sprite portrait, string text, bool roleplay = false)
        {
            Speaker = speaker;
            Portrait = portrait;
            Text = text;
            Roleplay = roleplay;
        }
    }

    /// <summary>The dialogue line on screen was dismissed.</summary>
    public readonly struct DialogueHideEvent { }
}
