using System;
using UnityEngine;

namespace Phalanx.Dialogue
{
    /// <summary>What makes a line fire — all conditions read ground state already
    /// tracked elsewhere (HP, active unit, battle result), never new flags.</summary>
    public enum DialogueTrigger
    {
        BattleStart,
        TurnStart,        // fires on the turn whose number equals TurnNumber
        LowHpTurnStart,   // SpeakerName's unit at <= HpThresholdPct when THEIR turn starts
        LowHpTurnEnd,     // SpeakerName's unit at <= HpThresholdPct when their turn ENDS
        KillingBlow,      // SpeakerName lands the hit that takes SubjectName (any unit if empty) out
        BeforeDeath,      // SpeakerName takes a lethal hit
        OnDeath,          // the unit named SubjectName dies (spoken by a living SpeakerName)
        BattleEnd
    }

    [Serializable]
    public class DialogueLine
    {
        [Header("Line")]
        public string SpeakerName;
        public Sprite Portrait;
        [TextArea(2, 4)]
        public string Text;
        [Tooltip("Roleplay/stage-direction beat (a sword shatters, a charge is caught) " +
                 "rather than spoken words — shown as italic narration under the " +
                 "person it's happening to (SpeakerName). Folds scripted set-pieces " +
                 "into the dialogue flow without a separate cutscene system.")]
        public bool Roleplay;

        [Header("When")]
        public DialogueTrigger Trigger;
        public string SubjectName;

        [Header("Campaign state")]
        [Tooltip("Play at most ONCE across the whole campaign (survives " +
                 "retries + reloads), keyed by Id. For big story beats you " +
                 "never want to see twice. Needs an Id set.")]
        public bool CampaignOnce;
        public string Id;
        public int TurnNumber = 1;
        [Range(0, 100)]
        public int HpThresholdPct = 30;

        public bool OnVictory = true;
        public bool OnDefeat = true;

        public bool Once = true;   // a line speaks once per battle
    }
}
