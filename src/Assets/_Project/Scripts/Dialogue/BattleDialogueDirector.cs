using System.Collections;
using System.Collections.Generic;
using Phalanx.Cameras;
using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.Data;
using Phalanx.UI;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Phalanx.Dialogue
{
    /// <summary>
    /// Scripted battle dialogue: fires DialogueLines on ground-state conditions,
    /// queues them (several can land in one frame), shows them one at a time,
    /// and holds gameplay — no unit takes a turn while the player is reading.
    ///
    /// One click (or key) dismisses the line AND the click is swallowed, so
    /// clicking through a line never selects a unit or walks the army
    /// underneath it.
    /// </summary>
    public class BattleDialogueDirector : MonoBehaviour
    {
        [Tooltip("Used only if the active LevelData has no DialogueSet (direct-scene testing).")]
        [SerializeField] private DialogueSetSO _fallbackSet;

        DialogueSetSO _set;
        readonly HashSet<DialogueLine> _fired = new HashSet<DialogueLine>();
        readonly Queue<DialogueLine> _queue = new Queue<DialogueLine>();
        Coroutine _playing;

        void OnEnable()
        {
            EventBus.Subscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Subscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Subscribe<TurnEndedEvent>(OnTurnEnded);
            EventBus.Subscribe<UnitDamagedEvent>(OnUnitDamaged);
            EventBus.Subscribe<UnitDiedEvent>(OnUnitDied);
            EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
        }

        void OnDisable()
        {
            EventBus.Unsubscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Unsubscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Unsubscribe<TurnEndedEvent>(OnTurnEnded);
            EventBus.Unsubscribe<UnitDamagedEvent>(OnUnitDamaged);
            EventBus.Unsubscribe<UnitDiedEvent>(OnUnitDied);
            EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);
        }

        void EnsureSet()
        {
            if (_set != null) return;
            // A battle the player has already won isn't being fought again —
            // a revisited battlefield's re-spawned boss still carries its
            // boss-encounter dialogue, which would fire the moment this
            // battle loads and play again. Suppress it for cleared battles.
            var pending = SceneLoader.Instance != null ? SceneLoader.Instance.PendingLevel : null;
            if (pending != null && MapProgress.IsCleared(pending.LevelName))
            {
                _set = null;
                return;
            }
            _set = pending != null ? pending.Dialogue : null;
            if (_set == null) _set = _fallbackSet;
        }

        // --- Triggers -------------------------------------------------------

        void OnBattleStarted(BattleStartedEvent _)
        {
            EnsureSet();
            _fired.Clear();
            _queue.Clear();
            foreach (var line in Lines())
                if (line.Trigger == DialogueTrigger.BattleStart) Enqueue(line);
            TryPlay();
        }

        void OnTurnStarted(TurnStartedEvent evt)
        {
            foreach (var line in Lines())
            {
                if (line.Trigger == DialogueTrigger.TurnStart &&
                    line.TurnNumber == evt.TurnNumber)
                    Enqueue(line);
                else if (line.Trigger == DialogueTrigger.LowHpTurnStart &&
                         NameMatch(line.SpeakerName, evt.Unit) &&
                         HpPct(evt.Unit) <= line.HpThresholdPct)
                    Enqueue(line);
            }
            TryPlay();
        }

        void OnTurnEnded(TurnEndedEvent evt)
        {
            // Evaluated on turn END, not at damage time, so the line lands
            // once the unit has finished its turn.
            foreach (var line in Lines())
            {
                if (line.Trigger == DialogueTrigger.LowHpTurnEnd &&
                    NameMatch(line.SpeakerName, evt.Unit) &&
                    HpPct(evt.Unit) <= line.HpThresholdPct)
                    Enqueue(line);
            }
            TryPlay();
        }

        void OnUnitDamaged(UnitDamagedEvent evt)
        {
            if (evt.Target == null || evt.Target.IsAlive) return;
            foreach (var line in Lines())
            {
                // Empty SubjectName = any victim, else the named one.
                bool subjectOk = string.IsNullOrEmpty(line.SubjectName) ||
                                 NameMatch(line.SubjectName, evt.Target);
                if (line.Trigger == DialogueTrigger.BeforeDeath &&
                    NameMatch(line.SpeakerName, evt.Target))
                    Enqueue(line);
                else if (line.Trigger == DialogueTrigger.KillingBlow && subjectOk &&
                         evt.Source != null && NameMatch(line.SpeakerName, evt.Source))
                    Enqueue(line);
            }
            TryPlay();
        }

        void OnUnitDied(UnitDiedEvent evt)
        {
            foreach (var line in Lines())
            {
                if (line.Trigger != DialogueTrigger.OnDeath) continue;
                if (!NameMatch(line.SubjectName, evt.Unit)) continue;
                if (!SpeakerAlive(line.SpeakerName)) continue; // dead speakers stay silent
                Enqueue(line);
            }
            TryPlay();
        }

        void OnBattleEnded(BattleEndedEvent evt)
        {
            bool won = evt.Result == BattleResult.Victory;
            foreach (var line in Lines())
            {
                if (line.Trigger != DialogueTrigger.BattleEnd) continue;
                if (won ? line.OnVictory : line.OnDefeat) Enqueue(line);
            }
            TryPlay();
        }

        // --- Queue / playback -----------------------------------------------

        IEnumerable<DialogueLine> Lines()
        {
            if (_set?.Lines == null) yield break;
            foreach (var line in _set.Lines)
                if (line != null) yield return line;
        }

        void Enqueue(DialogueLine line)
        {
            // Campaign-once lines outlive a single battle: a boss quip
            // everyone's already heard, or a battle's launch line, doesn't
            // replay on a retry or a fresh save's next battle.
            if (line.CampaignOnce && !string.IsNullOrEmpty(line.Id) &&
                MapProgress.IsDialogueFired(line.Id)) return;
            if (line.Once && _fired.Contains(line)) return;
            if (line.Once) _fired.Add(line);
            _queue.Enqueue(line);
        }

        void TryPlay()
        {
            if (_playing == null && _queue.Count > 0)
                _playing = StartCoroutine(PlayQueue());
        }

        IEnumerator PlayQueue()
        {
            // A battle can open while the previous slain unit's death anim is
            // still going — let it land before the box covers it.
            yield return new WaitWhile(() =>
                ActionSystem.Instance != null && ActionSystem.Instance.IsAnimating);

            DialogueGate.Open();          // Pause goes Unavailable while we talk
            CombatInput.Acquire();        // hotkeys/palette dead until dismissed
            while (_queue.Count > 0)
            {
                var line = _queue.Dequeue();
                FocusSpeaker(line.SpeakerName);
                EventBus.Publish(new DialogueShowEvent(line.SpeakerName, line.Portrait, line.Text, line.Roleplay));
                if (line.CampaignOnce && !string.IsNullOrEmpty(line.Id))
                    MapProgress.MarkDialogueFired(line.Id);

                // Skip a frame so the press that showed this line doesn't
                // also dismiss it, then wait for the next click or key.
                yield return null;
                yield return new WaitUntil(AdvancePressed);
            }
            EventBus.Publish(default(DialogueHideEvent));
            CombatInput.Release();
            DialogueGate.Close();
            if (CameraRig.Instance != null)
                CameraRig.Instance.FollowTarget =
                    TurnManager.Instance != null && TurnManager.Instance.ActiveUnit != null
                        ? TurnManager.Instance.ActiveUnit.transform : null;
            _playing = null;
        }

        /// <summary>The camera tracks whoever is talking — so the boss your
        /// line is about comes on screen with the damage still settling,
        /// instead of the player hunting for it mid-click-through.</summary>
        static void FocusSpeaker(string speakerName)
        {
            if (CameraRig.Instance == null || string.IsNullOrEmpty(speakerName)) return;
            var tm = TurnManager.Instance;
            if (tm == null) return;
            foreach (var u in tm.Units)
                if (u != null && u.IsAlive && u.UnitName == speakerName)
                {
                    CameraRig.Instance.FollowTarget = u.transform;
                    return;
                }
        }
        static bool NameMatch(string name, Units.Unit unit) =>
            unit != null && !string.IsNullOrEmpty(name) && unit.UnitName == name;

        static float HpPct(Units.Unit u)
        {
            var res = u.State.Resources;
            return res.MaxHP <= 0 ? 0f : 100f * res.CurrentHP / res.MaxHP;
        }

        /// <summary>A speaker with no living unit in this battle — dead or
        /// absent — says nothing.</summary>
        static bool SpeakerAlive(string speakerName)
        {
            if (string.IsNullOrEmpty(speakerName)) return true; // environmental line
            var tm = TurnManager.Instance;
            if (tm == null) return true;
            foreach (var u in tm.Units)
                if (u.IsAlive && u.UnitName == speakerName) return true;
            return false;
        }

        static bool AdvancePressed()
        {
            var m = Mouse.current;
            var k = Keyboard.current;
            return (m != null && m.leftButton.wasPressedThisFrame) ||
                   (k != null && k.anyKey.wasPressedThisFrame);
        }
    }
}
