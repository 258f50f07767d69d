using System.Collections.Generic;
using System.Linq;
using Phalanx.Audio;
using Phalanx.Cameras;
using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.Grid;
using Phalanx.Grid.Events;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    // Combat sidebar: a left-hand turn-order timeline (portraits gliding down as the
    // order changes) plus detail cards for the active unit and the targeted/hovered
    // unit. UIToolkit, procedural, no asset deps.
    [RequireComponent(typeof(UIDocument))]
    public class TurnOrderTimeline : MonoBehaviour
    {
        // Active-unit card icons, assigned per scene instance.
        [Header("Active-unit card icons (optional — assign per scene instance)")]
        [SerializeField] private Sprite _heartIcon;
        [SerializeField] private Sprite _staminaIcon;
        [SerializeField] private Sprite _swordIcon;
        [SerializeField] private Sprite _staffIcon;
        // Bar fill texture; tinted per bar by stat color (HP/ST/XP/CT and forecast segments).
        [Header("Bar fill texture (optional — tinted per bar; flat color if unset)")]
        [SerializeField] private Texture2D _barFill;
        /// <summary>
        /// Shared by the column and the target card, so both cards are the same width.
        /// </summary>
        [SerializeField] private float _columnWidth = 300f;
        [SerializeField] private float _chipSize = 44f;
        [SerializeField] private float _portraitZoom = 120f;
        [SerializeField] private float _cardPortraitZoom = 140f;
        [SerializeField] private float _iconSize = 18f;
        /// <summary>
        /// Drives the bottom transition, which is the glide between slots.
        /// </summary>
        [SerializeField] private float _slideDuration = 0.28f;
        [SerializeField] private float _hoverScale = 1.18f;
        /// <summary>
        /// Also feeds the timeline margin that clears the scaled source card.
        /// </summary>
        [SerializeField] private float _cardScale = 1.5f;
        // Multiplier applied to the fill texture's colors; bump for a brighter look.
        [SerializeField, Range(0.5f, 3f)] private float _barTint = 1.6f;
        // XP-bar tint: cool blue vs. HP's green.
        private static readonly Color XpColor = new Color(0.55f, 0.7f, 0.86f);
        private static readonly Color HasteGlow = new Color(0.4f, 0.95f, 0.45f, 0.95f);
        private static readonly Color SlowGlow = new Color(1f, 0.4f, 0.35f, 0.95f);
        // Chips keyed by (Unit, occurrence, IsCast): occurrence N is the Nth forecast
        // occurrence of that unit (0-based); IsCast distinguishes a cast-wait chip from a
        // turn-wait chip for that same occurrence.
        private readonly Dictionary<(Unit unit, int index, bool isCast), VisualElement> _chips = new();
        /// <summary>
        /// A starting guess, replaced once OnTimelineGeometry measures the timeline.
        /// </summary>
        private int _capacity = 8;
        private UIDocument _doc;
        private VisualElement _column, _timeline;
        private Card _sourceCard, _targetCard;

        /// <summary>
        /// Element handles kept so PopulateCard can update a card in place instead of rebuilding
        /// it.
        /// </summary>
        private class Card
        {
            public VisualElement Root, Portrait, PortraitImg, HpFill, HpDelta, StFill, StDelta, CtFill, XpFill, XpTrack;
            public Label Name, Level, HpText, StText, AtkPhy, AtkMag, RaceClass;
        }

        private Unit _active, _target, _hovered;
        private bool _casting; // cast-announce window — static view until it resolves
        private bool _previewing; // forecast window — target card live, damage placeholder
        /// <summary>
        /// Set by SetHpDelta. RefreshCards settles the target card's segment last, so the flag
        /// tracks that card, and Update pulses the target segment only while it is set.
        /// </summary>
        private bool _deltaShown;
        private int _previewDelta; // signed HP delta: positive = damage, negative = heal
        private bool _movePreviewing; // source card overlays ST cost + fall damage on hover
        private int _moveStCost;
        private int _moveFall;

        // Pending cast windup, if any (unit + AbilityData). Fed to the timeline forecast
        // so the cast chip shows before the cast actually happens.
        private Unit _pendingCastUnit;
        private AbilityData _pendingCastAbility;

        // Idempotent boot-spawn.
        public static void EnsureExists()
        {
            // FindAnyObjectByType skips inactive objects by default, so a disabled timeline does
            // not count and another one is spawned.
            if (FindAnyObjectByType<TurnOrderTimeline>() != null) return;

            // Pull PanelSettings off an existing UIDocument rather than maintaining a
            // hardcoded asset reference.
            PanelSettings panel = null;
            // The first UIDocument with PanelSettings wins, and the search order is not defined.
            foreach (UIDocument d in FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude))
                if (d.panelSettings != null) { panel = d.panelSettings; break; }
            if (panel == null)
            {
                Debug.LogWarning("[TurnOrderTimeline] No PanelSettings found in scene — add a UIDocument + TurnOrderTimeline GameObject manually to show the sidebar.");
                return;
            }

            var go = new GameObject("CombatSidebar (auto)");
            // The document gets its PanelSettings before the timeline is added, so the timeline's
            // OnEnable finds a configured document.
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            go.AddComponent<TurnOrderTimeline>();
        }

        private void OnEnable()
        {
            EventBus.Subscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Subscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Subscribe<UnitDiedEvent>(OnUnitDied);
            EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
            EventBus.Subscribe<AbilityAnnouncingEvent>(OnCastStart);
            EventBus.Subscribe<AbilityResolvedEvent>(OnCastEnd);
            EventBus.Subscribe<CombatPreviewShownEvent>(OnPreviewShown);
            EventBus.Subscribe<CombatPreviewHiddenEvent>(OnPreviewHidden);
            EventBus.Subscribe<MovePreviewEvent>(OnMovePreview);
            EventBus.Subscribe<UnitDamagedEvent>(OnUnitChanged);
            EventBus.Subscribe<UnitHealedEvent>(OnUnitChanged);
            EventBus.Subscribe<TileCursorEnteredEvent>(OnCursorEntered);
            EventBus.Subscribe<TileCursorExitedEvent>(OnCursorExited);
            EventBus.Subscribe<PlayerTurnPhaseChangedEvent>(OnPhaseChanged);
            EventBus.Subscribe<ClassXpGainedEvent>(OnClassXp);

            // The document is fetched here rather than in Awake. Refresh may find no root yet, in
            // which case Update keeps retrying.
            _doc = GetComponent<UIDocument>();
            if (_doc != null) UIPointerGuard.Register(_doc);
            // Catches up when enabled mid-battle.
            Refresh();
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Unsubscribe<TurnStartedEvent>(OnTurnStarted);
            EventBus.Unsubscribe<UnitDiedEvent>(OnUnitDied);
            EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);
            EventBus.Unsubscribe<AbilityAnnouncingEvent>(OnCastStart);
            EventBus.Unsubscribe<AbilityResolvedEvent>(OnCastEnd);
            EventBus.Unsubscribe<CombatPreviewShownEvent>(OnPreviewShown);
            EventBus.Unsubscribe<CombatPreviewHiddenEvent>(OnPreviewHidden);
            EventBus.Unsubscribe<MovePreviewEvent>(OnMovePreview);
            EventBus.Unsubscribe<UnitDamagedEvent>(OnUnitChanged);
            EventBus.Unsubscribe<UnitHealedEvent>(OnUnitChanged);
            EventBus.Unsubscribe<TileCursorEnteredEvent>(OnCursorEntered);
            EventBus.Unsubscribe<TileCursorExitedEvent>(OnCursorExited);
            EventBus.Unsubscribe<PlayerTurnPhaseChangedEvent>(OnPhaseChanged);
            EventBus.Unsubscribe<ClassXpGainedEvent>(OnClassXp);
            if (_doc != null) UIPointerGuard.Unregister(_doc);
        }

        private void OnBattleStarted(BattleStartedEvent _)
        {
            // The old battle's keys must not match new chips. _timeline.Clear drops their elements
            // at once, without the fade.
            _chips.Clear();
            _timeline?.Clear();
            Refresh();
        }

        private void OnClassXp(ClassXpGainedEvent e)
        {
            if (e.Unit == null) return;
            if (e.LevelsGained > 0)
            {
                AudioManager.Instance?.PlaySfx("level.up");
                // The pulse is only for the unit the source card is showing.
                if (_sourceCard != null && _active == e.Unit) Pulse(_sourceCard);
            }
            RefreshCards();
        }

        // Flare the class-XP bar on a level-up: a quick scale bump.
        private static void Pulse(Card c)
        {
            if (c?.XpTrack == null) return;
            c.XpTrack.style.scale = new Scale(new Vector2(1.1f, 1.7f));
            // A 1.1 × 1.7 squash snaps back to normal after 130 ms. The XP track's transform
            // origin is left at its default.
            c.XpTrack.schedule.Execute(() => c.XpTrack.style.scale = new Scale(Vector2.one)).StartingIn(130);
        }

        private void OnTurnStarted(TurnStartedEvent e)
        {
            _active = e.Unit;
            // A new turn drops the target and any stale cast or forecast flags. Hover and
            // move-preview state are left as they are.
            _target = null;
            _casting = false;
            _previewing = false;
            Refresh();
        }

        /// <summary>
        /// A full refresh so the dead unit's chips leave the forecast.
        /// </summary>
        private void OnUnitDied(UnitDiedEvent _) => Refresh();

        private void OnBattleEnded(BattleEndedEvent _)
        {
            _active = null;
            _target = null;
            Refresh();
        }

        // Cast-announce window: the cards stay hidden for the whole wind-up.
        // Cleared when the cast resolves.
        private void OnCastStart(AbilityAnnouncingEvent _)
        {
            _casting = true;
            // Only the cards change here. The timeline is left as it is for the wind-up.
            RefreshCards();
        }

        private void OnCastEnd(AbilityResolvedEvent _)
        {
            _casting = false;
            // A full refresh because a resolved cast changes the turn queue.
            Refresh();
        }

        // Forecast window: the previewed defender's card goes live (portrait, stats) with a
        // pulsing damage placeholder on its HP bar.
        private void OnPreviewShown(CombatPreviewShownEvent e)
        {
            _previewing = true;
            _target = e.Defender;
            // Signed: a negative value is a heal, and SetHpDelta draws it as an extension.
            _previewDelta = e.PredictedDamage;
            RefreshCards();
        }

        private void OnPreviewHidden(CombatPreviewHiddenEvent _)
        {
            _previewing = false;
            _target = null;
            _previewDelta = 0;
            RefreshCards();
        }

        private void OnMovePreview(MovePreviewEvent e)
        {
            // Only the active unit's preview counts, and Show false clears it. Cost and fall are
            // stored either way and read only while the flag is set.
            _movePreviewing = e.Show && e.Unit == _active;
            _moveStCost = e.StaminaCost;
            _moveFall = e.FallDamage;
            RefreshCards();
        }

        // A unit's resources settled — repaint both cards.
        private void OnUnitChanged<T>(T _) => RefreshCards();

        // Tile hover: the target card follows whatever unit occupies the hovered tile.
        private void OnCursorEntered(TileCursorEnteredEvent e)
        {
            // A null tile or an occupant that is not a Unit clears the hover.
            _hovered = e.Tile != null ? e.Tile.Occupant as Unit : null;
            RefreshCards();
        }

        private void OnCursorExited(TileCursorExitedEvent _)
        {
            _hovered = null;
            RefreshCards();
        }

        // Cast-wait preview: re-predict the timeline the moment the player picks a charged
        // ability (or clears it) at a targeting phase.
        private void OnPhaseChanged(PlayerTurnPhaseChangedEvent e)
        {
            // Only a charged ability (ChargeTicks > 0) at a targeting phase is fed to the
            // forecast. Any other phase, or an instant ability, drops the pending cast chip.
            if ((e.Phase == PlayerTurnPhase.TargetSelect
                 || e.Phase == PlayerTurnPhase.TargetLockSelect
                 || e.Phase == PlayerTurnPhase.AttackPreview)
                && e.SelectedAbility != null && e.SelectedAbility.ChargeTicks > 0)
            {
                _pendingCastUnit = e.ActiveUnit;
                _pendingCastAbility = e.SelectedAbility;
            }
            else
            {
                _pendingCastUnit = null;
                _pendingCastAbility = null;
            }
            Refresh();
        }

        private void Update()
        {
            // Lazily (re)attach once the document / panel is ready.
            if (_column == null || _column.panel == null) Refresh();

            // Pulsing damage placeholder on the target card's HP bar.
            if (_previewing && _deltaShown && _targetCard?.HpDelta != null)
                _targetCard.HpDelta.style.opacity = 0.55f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f));

            // Source-card overlays from a Move preview: ST cost and fall damage.
            if (_movePreviewing && _sourceCard != null)
            {
                // Same formula as the target pulse, so both cards beat in step.
                float pulse = 0.55f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f));
                if (_sourceCard.StDelta != null) _sourceCard.StDelta.style.opacity = pulse;
                if (_sourceCard.HpDelta != null) _sourceCard.HpDelta.style.opacity = pulse;
            }
        }

        private void Refresh()
        {
            EnsureUI();
            if (_column == null) return;
            // Single knob for both the timeline and the detail cards.
            var tm = TurnManager.Instance;
            // The whole sidebar hides without a TurnManager or an active battle.
            bool show = tm != null && tm.BattleActive;
            _column.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show)
            {
                // The target card hangs off the root, not the column, so hiding the column leaves
                // it showing. It needs its own hide. The source card sits in the column and goes
                // with it.
                if (_targetCard != null) _targetCard.Root.style.display = DisplayStyle.None;
                return;
            }
            RefreshTimeline(tm);
            RefreshCards();
        }

        // Rebuild/relink chips — id-stable so surviving ones glide rather than teleport.
        // The timeline lays out bottom-up (timeline-region is column-reverse), and only
        // as many chips as fit its height are forecast (see _capacity in OnTimelineGeometry).
        private void RefreshTimeline(TurnManager tm)
        {
            // A few extra entries beyond the visible capacity.
            var queue = tm.PredictTimeline(_capacity + 3, _pendingCastUnit, _pendingCastAbility);
            // Entry 0 is the current top — the source card already shows that unit,
            // so the timeline starts at entry 1. Occurrences are counted per unit,
            // separately for turns and casts.
            var occurrence = new List<(Unit unit, int index, bool isCast, AbilityData cast)>();
            var turnIndex = new Dictionary<Unit, int>();
            var castIndex = new Dictionary<Unit, int>();
            // Entry 0 is skipped, so at most _capacity + 2 chips come from the _capacity + 3
            // forecast. Any chips past the visible height are clipped by the timeline's hidden
            // overflow.
            for (int i = 1; i < queue.Count; i++)
            {
                var entry = queue[i];
                if (entry.IsCast)
                {
                    // Counters run per unit and separately for casts and turns. The queue [A
                    // (top), B, A, B cast, A] gives (B,0,turn), (A,0,turn), (B,0,cast) and
                    // (A,1,turn).
                    int n = castIndex.TryGetValue(entry.Unit, out int cc) ? cc : 0;
                    castIndex[entry.Unit] = n + 1;
                    occurrence.Add((entry.Unit, n, true, entry.Cast));
                }
                else
                {
                    int n = turnIndex.TryGetValue(entry.Unit, out int tt) ? tt : 0;
                    turnIndex[entry.Unit] = n + 1;
                    occurrence.Add((entry.Unit, n, false, null));
                }
            }
            var live = new HashSet<(Unit, int, bool)>(
                occurrence.Select(w => (w.unit, w.index, w.isCast))
            );
            // The keys are copied first because removing entries while enumerating the
            // dictionary's own key collection throws.
            foreach (var key in _chips.Keys.ToList())
            {
                if (!live.Contains(key))
                {
                    // The chip leaves the dictionary at once but its element lingers for the fade.
                    // If the same key reappears, a fresh chip is built alongside the fading one.
                    FadeOutAndRemove(_chips[key]);
                    _chips.Remove(key);
                }
            }
            // The pitch is chip size plus a 17 px gap, so 44 gives 61 px. It must match the step
            // used in OnTimelineGeometry.
            float step = _chipSize + 17f; // vertical pitch (incl. gap) fed to the glide
            // The first occurrence sits at the bottom (next to act); later ones stack up.
            for (int i = 0; i < occurrence.Count; i++)
            {
                var w = occurrence[i];
                var ckey = (w.unit, w.index, w.isCast);
                if (!_chips.TryGetValue(ckey, out var outer))
                {
                    outer = new VisualElement { name = w.isCast ? "cast-chip" : "turn-chip" };
                    PlaceChip(outer);
                    BindChipInteraction(outer, w.unit);
                    BuildChipInto(outer, w.unit, w.cast);
                    // A new chip starts at its final bottom offset with opacity 0, so it fades in
                    // where it belongs instead of gliding up from zero.
                    outer.style.bottom = i * step;
                    outer.style.opacity = 0f;
                    _timeline.Add(outer);
                    _chips[ckey] = outer;
                    // Opacity goes to 1 one frame later. Setting it in the same frame as the 0
                    // would skip the opacity transition.
                    FadeIn(outer);
                }
                else
                {
                    // An existing chip gets its content rebuilt, since HP, glow and Down can
                    // change, and a new bottom offset. The bottom transition turns that move into
                    // the glide.
                    BuildChipInto(outer, w.unit, w.cast);
                    outer.style.bottom = i * step;
                }
            }
        }

        private void RefreshCards()
        {
            // RefreshCards is reached from many events before EnsureUI has built anything.
            if (_sourceCard == null) return; // not built yet (EnsureUI pending)
            var tm = TurnManager.Instance;
            bool battle = tm != null && tm.BattleActive;

            // Source card: the active unit, hidden during a cast-announce window unless a
            // forecast is showing. During a Move preview it overlays the ST cost and fall
            // damage on its live bars.
            bool showSource = battle && _active != null && _active.IsAlive && (_previewing || !_casting);
            // Visibility, not display, hides the source card so it keeps its layout slot. The
            // timeline above then does not jump, and the margin set from the card's height stays
            // valid.
            _sourceCard.Root.style.visibility = showSource ? Visibility.Visible : Visibility.Hidden;
            if (showSource) PopulateCard(_sourceCard, _active);
            if (showSource && _movePreviewing)
            {
                SetStDelta(_sourceCard, _active, _moveStCost);
                SetHpDelta(_sourceCard, _active, _moveFall);
            }
            else
            {
                if (_sourceCard.StDelta != null) _sourceCard.StDelta.style.display = DisplayStyle.None;
                if (_sourceCard.HpDelta != null) _sourceCard.HpDelta.style.display = DisplayStyle.None;
            }

            // Target card: the previewed defender during a forecast, else the hovered unit.
            Unit displayed = _previewing ? _target : _hovered;
            // This exclusion applies only outside a forecast. During one, the defender is shown
            // even when it is the active unit.
            if (!_previewing && displayed == _active) displayed = null; // the source card already shows it
            // A unit not InPlay is never shown on the target card.
            bool show = battle && displayed != null && displayed.InPlay && (_previewing || !_casting);
            // The target card uses display because it sits outside the column and reserves no
            // space there.
            _targetCard.Root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show) PopulateCard(_targetCard, displayed);
            if (show && _previewing)
            {
                SetHpDelta(_targetCard, displayed, _previewDelta);
                // Returning here keeps the _deltaShown that SetHpDelta just set. Every other path
                // falls through and turns the pulse off.
                return;
            }
            _deltaShown = false;
            if (_targetCard.HpDelta != null) _targetCard.HpDelta.style.display = DisplayStyle.None;
        }

        // Forecast overlay on a card's HP bar. Positive signed delta = damage, drawn as the
        // tail segment the hit will consume; negative = heal, drawn as an extension past the
        // current level (capped at max HP).
        private void SetHpDelta(Card c, Unit u, int signedDelta)
        {
            // Cleared first so that every early return leaves the pulse off.
            _deltaShown = false;
            if (c?.HpDelta == null) return;
            var res = u.State.Resources;
            int max = res.MaxHP, cur = res.CurrentHP;
            // A max HP of 0 or less would divide by zero, and a zero delta has nothing to draw.
            if (max <= 0 || signedDelta == 0) { c.HpDelta.style.display = DisplayStyle.None; return; }

            float leftPct, widthPct;
            Color col;
            if (signedDelta > 0)
            {
                // Damage is clamped to current HP. At 30/100 HP a 50-damage hit draws from 0% with
                // a 30% width.
                int dmg = Mathf.Min(signedDelta, cur);
                leftPct = (float)(cur - dmg) / max * 100f;
                widthPct = (float)dmg / max * 100f;
                col = new Color(0.88f, 0.26f, 0.20f); // damage red
            }
            else
            {
                // Healing is clamped to missing HP. At 80/100 HP a 50-point heal draws from 80%
                // with a 20% width.
                int healed = Mathf.Min(-signedDelta, max - cur);
                leftPct = (float)cur / max * 100f;
                widthPct = (float)healed / max * 100f;
                col = new Color(0.40f, 0.85f, 0.42f); // healing green
            }
            var fs = c.HpDelta.style;
            fs.left = Length.Percent(leftPct);
            fs.width = Length.Percent(widthPct);
            PaintBar(fs, col);
            // Segments under 0.5% of the bar stay hidden. One damage against 300 max HP is 0.33%.
            bool any = widthPct > 0.5f;
            fs.display = any ? DisplayStyle.Flex : DisplayStyle.None;
            _deltaShown = any;
        }

        // Move-preview cost overlay on the ST bar: the stamina cost ghosts the
        // bar's tail — that's what the move will actually drain.
        private void SetStDelta(Card c, Unit u, int cost)
        {
            if (c?.StDelta == null) return;
            var res = u.State.Resources;
            int max = res.MaxStamina, cur = res.CurrentStamina;
            if (max <= 0 || cost <= 0) { c.StDelta.style.display = DisplayStyle.None; return; }
            // Spend is clamped to current stamina. At 5/20 ST a cost of 8 draws from 0% with a 25%
            // width.
            int spend = Mathf.Min(cost, cur);
            float widthPct = (float)spend / max * 100f;
            var fs = c.StDelta.style;
            fs.left = Length.Percent((float)(cur - spend) / max * 100f);
            fs.width = Length.Percent(widthPct);
            PaintBar(fs, new Color(0.88f, 0.55f, 0.15f)); // stamina cost: amber
            // The same 0.5% threshold as the HP segment.
            fs.display = widthPct > 0.5f ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Whenever the timeline's height changes, recompute how many chips fit and
        // re-forecast if the count changed.
        private void OnTimelineGeometry(GeometryChangedEvent e)
        {
            float step = _chipSize + 17f;
            // At least one chip always fits. A height of 400 at a 61 px step fits 6. Unchanged
            // counts return early, so geometry events that keep the count do not re-forecast.
            int fit = Mathf.Max(1, Mathf.FloorToInt(e.newRect.height / step));
            if (fit == _capacity) return;
            _capacity = fit;
            var tm = TurnManager.Instance;
            // Outside a battle only the capacity is stored, and the next Refresh forecasts with
            // it.
            if (tm != null && tm.BattleActive) RefreshTimeline(tm);
        }

        // Chip content: portrait over a faction-tinted backdrop, faction frame, and a
        // bottom HP sliver.
        private VisualElement BuildChipBody(Unit unit)
        {
            var res = unit.State.Resources;
            var faction = FactionColor(unit.Faction);
            var chip = new VisualElement { pickingMode = PickingMode.Ignore };
            chip.style.width = _chipSize;
            chip.style.flexDirection = FlexDirection.Column;
            chip.style.borderLeftWidth = chip.style.borderRightWidth = chip.style.borderBottomWidth = chip.style.borderTopWidth = 2;
            chip.style.borderLeftColor = chip.style.borderRightColor = chip.style.borderBottomColor = chip.style.borderTopColor = faction;
            Radius(chip, 5);
            chip.style.overflow = Overflow.Hidden; // clip the portrait art to the frame
            var backdrop = new VisualElement { pickingMode = PickingMode.Ignore };
            // The backdrop is 4 px smaller so it sits inside the 2 px frame on each side.
            backdrop.style.width = _chipSize - 4; backdrop.style.height = _chipSize - 4;
            backdrop.style.backgroundColor = new Color(faction.r, faction.g, faction.b, 0.35f);
            ApplyPortrait(backdrop, unit.Portrait);
            chip.Add(backdrop);
            var hpTrack = new VisualElement { pickingMode = PickingMode.Ignore };
            hpTrack.style.height = 7;
            hpTrack.style.backgroundColor = new Color(0, 0, 0, .6f);
            var hpFill = new VisualElement { pickingMode = PickingMode.Ignore };
            hpFill.style.position = Position.Absolute;
            hpFill.style.left = hpFill.style.top = hpFill.style.bottom = 0;
            // Clamped to 0–100%. A max HP of 0 or less draws an empty sliver.
            hpFill.style.width = Length.Percent(res.MaxHP > 0 ? Mathf.Clamp01((float)res.CurrentHP / res.MaxHP) * 100f : 0);
            PaintBar(hpFill.style, new Color(0.30f, 0.78f, 0.32f));
            hpTrack.Add(hpFill);
            chip.Add(hpTrack);
            return chip;
        }

        // The cast-wait chip: an amber frame, a dimmed portrait, and the ability's icon
        // on top.
        private VisualElement BuildCastBody(Unit unit, AbilityData cast)
        {
            var chip = new VisualElement { pickingMode = PickingMode.Ignore };
            chip.style.width = _chipSize;
            chip.style.height = _chipSize;
            chip.style.borderLeftWidth = chip.style.borderRightWidth = chip.style.borderBottomWidth = chip.style.borderTopWidth = 2;
            var frameColor = new Color(0.98f, 0.78f, 0.30f); // cast amber
            chip.style.borderLeftColor = chip.style.borderRightColor = chip.style.borderBottomColor = chip.style.borderTopColor = frameColor;
            Radius(chip, 5);
            chip.style.overflow = Overflow.Hidden;
            var backdrop = new VisualElement { pickingMode = PickingMode.Ignore };
            backdrop.style.position = Position.Absolute;
            backdrop.style.left = backdrop.style.top = backdrop.style.right = backdrop.style.bottom = 0;
            backdrop.style.opacity = 0.45f; // dimmed, so the icon on top reads as a state change
            ApplyPortrait(backdrop, unit.Portrait);
            chip.Add(backdrop);
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.style.position = Position.Absolute;
            icon.style.left = 4; icon.style.right = 4; icon.style.top = 4; icon.style.bottom = 4;
            // Without an icon the cast chip shows only the dimmed portrait.
            if (cast.Icon != null)
            {
                icon.style.backgroundImage = new StyleBackground(cast.Icon);
                icon.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            }
            chip.Add(icon);
            return chip;
        }

        // Rebuilds a chip's inner content for one unit: the cast variant for a cast-wait
        // chip; otherwise a glow when the unit's speed is modified (haste or slow), the
        // chip body, and the Down overlay.
        private void BuildChipInto(VisualElement outer, Unit unit, AbilityData cast)
        {
            // The same outer element is rebuilt on every refresh, so its old content is removed
            // first.
            outer.Clear();
            // A cast chip never gets the speed glow or the Down overlay.
            if (cast != null)
            {
                outer.tooltip = unit.UnitName + " — " + cast.AbilityName;
                outer.Add(BuildCastBody(unit, cast));
                return;
            }
            outer.tooltip = unit.UnitName;
            // Any SpeedMult not approximately 1 gets a glow: above 1 is haste green, below 1 is
            // slow red. Without a glow sprite there is no glow at all.
            float spd = unit.State.Query(new CtAccrualContext()).SpeedMult;
            if (!Mathf.Approximately(spd, 1f) && UnitStatusBadges.GlowSprite != null)
            {
                var glow = new VisualElement { pickingMode = PickingMode.Ignore };
                glow.style.position = Position.Absolute;
                glow.style.left = glow.style.right = glow.style.top = glow.style.bottom = -7; // outside the frame
                glow.style.backgroundImage = new StyleBackground(UnitStatusBadges.GlowSprite);
                glow.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                glow.style.unityBackgroundImageTintColor = spd > 1f ? HasteGlow : SlowGlow;
                outer.Add(glow);
            }
            outer.Add(BuildChipBody(unit));
            AddDownOverlay(outer, unit);
        }

        // Down overlay: a dark tint with the "down" status icon over the chip, plus a red
        // badge counting the recovery chances left.
        private void AddDownOverlay(VisualElement outer, Unit unit)
        {
            if (!unit.IsDown) return;
            Sprite downSprite = null;
            foreach (var se in unit.State.StatusEffects.ActiveEffects)
                if (se is DataStatusEffect d && d.So != null && d.So.Id == "down") { downSprite = d.So.Icon; break; }

            var tint = new VisualElement { pickingMode = PickingMode.Ignore };
            tint.style.position = Position.Absolute;
            tint.style.left = tint.style.right = tint.style.top = tint.style.bottom = 0;
            tint.style.backgroundColor = new Color(0f, 0f, 0f, 0.5f);
            if (downSprite != null)
            {
                tint.style.backgroundImage = new StyleBackground(downSprite);
                tint.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            }
            outer.Add(tint);

            // Remaining chances are MaxRecoveryFails minus RecoveryFails, floored at 0.
            int chancesLeft = Mathf.Max(0, ResourceLayer.MaxRecoveryFails - unit.State.Resources.RecoveryFails);
            var badge = new VisualElement { pickingMode = PickingMode.Ignore };
            badge.style.position = Position.Absolute;
            badge.style.right = 1;
            badge.style.top = 1;
            badge.style.width = 18; badge.style.height = 18;
            badge.style.backgroundColor = new Color(0.82f, 0.12f, 0.12f, 1f);
            Radius(badge, 9);
            var count = new Label(chancesLeft.ToString()) { pickingMode = PickingMode.Ignore };
            count.style.position = Position.Absolute;
            count.style.left = count.style.right = count.style.top = count.style.bottom = 0; // fills + centers via TextAnchor
            count.style.unityTextAlign = TextAnchor.MiddleCenter;
            count.style.color = Color.white;
            count.style.fontSize = 11;
            badge.Add(count);
            outer.Add(badge);
        }

        private void PlaceChip(VisualElement outer)
        {
            // The outer element is the chip's only pickable part, since the body elements ignore
            // the pointer, so hover and click land on the chip as a whole.
            outer.pickingMode = PickingMode.Position;
            outer.style.position = Position.Absolute;
            outer.style.left = 8;
            outer.style.width = _chipSize;
            // Centered pivot, so the hover scale grows the chip in place.
            outer.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50), 0);
            // The glide: USS transitions on bottom, opacity and scale.
            outer.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("bottom"),
                new StylePropertyName("opacity"),
                new StylePropertyName("scale"),
            });
            // The durations here and the easings below match transitionProperty by index (bottom,
            // opacity, scale). Reordering one list without the others pairs the wrong timing with
            // a property.
            outer.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
            {
                new TimeValue(_slideDuration, TimeUnit.Second), // → bottom: the glide
                new TimeValue(0.18f, TimeUnit.Second), // → opacity: fade-in/out
                new TimeValue(0.12f, TimeUnit.Second), // → scale: hover
            });
            outer.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction>
            {
                new EasingFunction(EasingMode.EaseOutCubic),
                new EasingFunction(EasingMode.EaseInOutSine),
                new EasingFunction(EasingMode.EaseOutCubic),
            });
        }

        private void BindChipInteraction(VisualElement outer, Unit unit)
        {
            // Enter also marks the unit hovered and fires its tile's CursorEnter, so the
            // battlefield highlights along with the card. Leave undoes both.
            outer.RegisterCallback<MouseEnterEvent>(_ => { outer.style.scale = new Scale(Vector2.one * _hoverScale); _hovered = unit; if (unit != null) unit.SetHovered(true); var enterTile = ChipTile(unit); if (enterTile != null) enterTile.CursorEnter(); RefreshCards(); });
            // _hovered is cleared only if it still refers to this chip's unit, so a hover set
            // elsewhere since then survives.
            outer.RegisterCallback<MouseLeaveEvent>(_ => { outer.style.scale = new Scale(Vector2.one); if (unit != null) unit.SetHovered(false); var leaveTile = ChipTile(unit); if (leaveTile != null) leaveTile.CursorExit(); if (_hovered == unit) { _hovered = null; RefreshCards(); } });
            // Select the chip's tile and center the camera on it.
            outer.RegisterCallback<MouseDownEvent>(evt =>
            {
                if (unit != null)
                {
                    var tile = GridSystem.Instance != null ? GridSystem.Instance.GetTile(unit.GridCoord) : null;
                    if (tile != null) EventBus.Publish(new TileSelectedEvent(tile));
                    if (CameraRig.Instance != null) CameraRig.Instance.FocusOn(unit.transform.position, false);
                }
                // Stops the click bubbling up to the chip's ancestors.
                evt.StopPropagation();
            });
        }

        // The tile the unit stands on, if any.
        private static Tile ChipTile(Unit unit) =>
            unit != null && GridSystem.Instance != null
                ? GridSystem.Instance.GetTile(unit.GridCoord)
                : null;

        private static void SetPickingIgnore(VisualElement e)
        {
            e.pickingMode = PickingMode.Ignore;
            foreach (var ch in e.Children()) SetPickingIgnore(ch);
        }

        /// <summary>
        /// The 16 ms delay lets the opacity of 0 resolve before 1 is set, so the transition runs.
        /// </summary>
        private void FadeIn(VisualElement outer) => outer.schedule.Execute(() => outer.style.opacity = 1f).ExecuteLater(16);

        private void FadeOutAndRemove(VisualElement outer)
        {
            outer.style.opacity = 0f;
            // Removal at 220 ms comes after the 0.18 s opacity transition has finished.
            outer.schedule.Execute(outer.RemoveFromHierarchy).ExecuteLater(220);
        }

        private void EnsureUI()
        {
            if (_doc == null) _doc = GetComponent<UIDocument>();
            var root = _doc != null ? _doc.rootVisualElement : null;
            // No root means no UI, and _column is nulled so Update retries.
            if (root == null) { _column = null; return; }
            // Rebuilding from scratch is only needed when the column is missing or detached from
            // this root.
            if (_column != null && _column.parent == root) return; // already built + attached
            // Entries for chips that lived in a detached timeline would never match the new one.
            _chips.Clear(); // chips of a detached timeline go with it
            root.pickingMode = PickingMode.Ignore; // only our children catch events
            UITheme.Apply(root);

            // ---- the left-hand timeline column ----
            _column = new VisualElement { name = "combat-sidebar", pickingMode = PickingMode.Ignore };
            _column.style.position = Position.Absolute;
            _column.style.left = 12; _column.style.top = 12; _column.style.bottom = 12;
            _column.style.width = _columnWidth;
            _column.style.flexDirection = FlexDirection.Column;
            root.Add(_column);  // added first so the target card below paints in front
            _timeline = new VisualElement { name = "timeline-region", pickingMode = PickingMode.Ignore };
            _timeline.style.flexGrow = 1;
            _timeline.style.flexDirection = FlexDirection.ColumnReverse;
            _timeline.style.justifyContent = Justify.FlexStart;
            _timeline.style.alignItems = Align.FlexStart;
            _timeline.style.overflow = Overflow.Hidden;
            _timeline.style.marginBottom = 6f; // baseline; grows with the card below
            // Capacity follows the timeline's real height from here on.
            _timeline.RegisterCallback<GeometryChangedEvent>(OnTimelineGeometry);
            _column.Add(_timeline);

            // ---- source card, at the bottom of the column ----
            _sourceCard = BuildCard(mirror: false);
            _column.Add(_sourceCard.Root);
            // Scale from the bottom-left corner, so it grows up and right.
            _sourceCard.Root.style.transformOrigin = new TransformOrigin(Length.Percent(0), Length.Percent(100), 0);
            _sourceCard.Root.style.scale = new Scale(Vector2.one * _cardScale);
            // Push the timeline clear of the scaled card's footprint once laid out: its
            // height is only known post-layout, so grow the timeline's bottom margin by
            // the overhang.
            _sourceCard.Root.RegisterCallback<GeometryChangedEvent>(_ =>
                _timeline.style.marginBottom = 6f + (_cardScale - 1f) * _sourceCard.Root.layout.height);

            // ---- target card, bottom-right ----
            _targetCard = BuildCard(mirror: true);
            _targetCard.Root.style.position = Position.Absolute;
            _targetCard.Root.style.right = 12; _targetCard.Root.style.bottom = 12;
            _targetCard.Root.style.width = _columnWidth;
            // Scale from the bottom-right corner, so it grows up and left.
            _targetCard.Root.style.transformOrigin = new TransformOrigin(Length.Percent(100), Length.Percent(100), 0);
            _targetCard.Root.style.scale = new Scale(Vector2.one * _cardScale);
            // Hidden until RefreshCards picks a unit to show.
            _targetCard.Root.style.display = DisplayStyle.None;
            root.Add(_targetCard.Root);
        }

        private Card BuildCard(bool mirror)
        {
            var c = new Card();

            // The panel background is drawn by PanelBg (feathered combat navy);
            // the mirrored card puts its portrait on the right.
            var panel = new VisualElement { name = mirror ? "target-card" : "source-card", pickingMode = PickingMode.Ignore };
            panel.style.flexShrink = 0; // a fixed block — don't let flex squeeze it
            panel.style.flexDirection = mirror ? FlexDirection.RowReverse : FlexDirection.Row;
            panel.style.backgroundColor = new Color(0, 0, 0, 0f);
            panel.style.paddingTop = panel.style.paddingBottom = 4;
            panel.style.paddingLeft = panel.style.paddingRight = 6;
            // The background is drawn from the panel's current layout size every time the panel
            // repaints.
            panel.generateVisualContent += mgc => PanelBg.DrawFeathered(mgc,
                panel.layout.width, panel.layout.height, PanelBg.CombatNavy);
            c.Root = panel;

            // Portrait as a square slot: the slot's own overflow:Hidden crops the
            // zoomed art carried by the child. The slot keeps the 2px colored frame.
            c.Portrait = new VisualElement { name = "portrait-slot", pickingMode = PickingMode.Ignore };
            c.Portrait.style.width = Length.Percent(26);
            c.Portrait.style.overflow = Overflow.Hidden;
            var frame = c.Portrait.style;
            frame.borderLeftWidth = frame.borderRightWidth = 2;
            frame.borderBottomWidth = frame.borderTopWidth = 2;
            Radius(c.Portrait, 5);
            c.PortraitImg = new VisualElement { pickingMode = PickingMode.Ignore };
            // Its insets are set by ApplyCardPortrait from _cardPortraitZoom.
            c.PortraitImg.style.position = Position.Absolute;
            c.Portrait.Add(c.PortraitImg);
            panel.Add(c.Portrait);

            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.style.flexGrow = 1;
            body.style.flexDirection = FlexDirection.Column;
            body.style.paddingTop = body.style.paddingBottom = 4;
            body.style.paddingLeft = body.style.paddingRight = 6;
            panel.Add(body);

            // Row 1: name on the left; class XP bar and level on the right. The XP bar is
            // hidden until PopulateCard finds a class gauge.
            var nameRow = Row(spaceBetween: true);
            c.Name = MakeLabel(15, new Color(0.97f, 0.93f, 0.80f), bold: true);
            nameRow.Add(c.Name);
            var levelCol = new VisualElement { pickingMode = PickingMode.Ignore };
            levelCol.style.flexDirection = FlexDirection.Row;
            levelCol.style.alignItems = Align.Center;
            var xpRow = Gauge(XpColor);
            c.XpFill = xpRow.fill; c.XpTrack = xpRow.track;
            xpRow.track.style.width = 54;
            xpRow.track.style.marginTop = 0;
            xpRow.track.style.marginRight = 6;
            // Hidden until PopulateCard finds a class gauge.
            xpRow.track.style.display = DisplayStyle.None;
            levelCol.Add(xpRow.track);
            c.Level = MakeLabel(12, new Color(0.75f, 0.75f, 0.78f));
            levelCol.Add(c.Level);
            nameRow.Add(levelCol);
            body.Add(nameRow);

            // Stat grid: two sub-columns side by side.
            var grid = new VisualElement { pickingMode = PickingMode.Ignore };
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexGrow = 1;
            grid.style.marginTop = 2;
            grid.style.marginBottom = 2;
            body.Add(grid);

            // Left: HP (icon + numbers over the bar), then CT (label + bar).
            var hpBlock = SubCol();
            var hpTop = Row(spaceBetween: true);
            hpTop.Add(Icon(_heartIcon, _iconSize));
            c.HpText = MakeLabel(11, Color.white);
            hpTop.Add(c.HpText);
            hpBlock.Add(hpTop);
            var hp = Gauge(new Color(0.30f, 0.78f, 0.32f));
            c.HpFill = hp.fill;
            hpBlock.Add(hp.track);
            // Sibling of HpFill inside the track: an absolutely-positioned forecast segment.
            // Hidden until a preview sets it (SetHpDelta).
            c.HpDelta = new VisualElement { pickingMode = PickingMode.Ignore };
            c.HpDelta.style.position = Position.Absolute;
            c.HpDelta.style.top = c.HpDelta.style.bottom = 0;
            c.HpDelta.style.display = DisplayStyle.None;
            hp.track.Add(c.HpDelta);
            var ctRow = Row(spaceBetween: false);
            ctRow.style.marginTop = 2;
            var ctCap = MakeLabel(10, new Color(0.75f, 0.75f, 0.78f));
            ctCap.text = "CT";
            ctCap.style.marginLeft = ctCap.style.marginRight = 4f;
            ctRow.Add(ctCap);
            var ct = Gauge(new Color(0.35f, 0.70f, 0.95f));
            c.CtFill = ct.fill;
            ct.track.style.flexGrow = 1;
            ctRow.Add(ct.track);
            hpBlock.Add(ctRow);
            grid.Add(hpBlock);

            // Right: stamina (icon + numbers over the bar), then attack stats.
            var stBlock = SubCol();
            stBlock.style.marginLeft = 8;
            var stTop = Row(spaceBetween: true);
            stTop.Add(Icon(_staminaIcon, _iconSize));
            c.StText = MakeLabel(11, Color.white);
            stTop.Add(c.StText);
            stBlock.Add(stTop);
            var st = Gauge(new Color(0.95f, 0.78f, 0.25f));
            c.StFill = st.fill;
            stBlock.Add(st.track);
            // Stamina cost tail forecast during move preview (see SetStDelta).
            c.StDelta = new VisualElement { pickingMode = PickingMode.Ignore };
            c.StDelta.style.position = Position.Absolute;
            c.StDelta.style.top = c.StDelta.style.bottom = 0;
            c.StDelta.style.display = DisplayStyle.None;
            st.track.Add(c.StDelta);
            var statRow = Row(spaceBetween: false);
            statRow.style.marginTop = 2;
            statRow.Add(Icon(_swordIcon, _iconSize));
            c.AtkPhy = MakeLabel(11, Color.white);
            c.AtkPhy.style.marginLeft = 3; c.AtkPhy.style.marginRight = 10;
            statRow.Add(c.AtkPhy);
            statRow.Add(Icon(_staffIcon, _iconSize));
            c.AtkMag = MakeLabel(11, Color.white);
            c.AtkMag.style.marginLeft = 3;
            statRow.Add(c.AtkMag);
            stBlock.Add(statRow);
            grid.Add(stBlock);

            // Bottom row: race and class.
            c.RaceClass = MakeLabel(12, new Color(0.85f, 0.8f, 0.55f));
            c.RaceClass.style.unityTextAlign = TextAnchor.MiddleLeft;
            body.Add(c.RaceClass);

            // Runs after everything is built, so no part of the card ever catches the pointer.
            SetPickingIgnore(panel);
            return c;
        }

        private void PopulateCard(Card c, Unit u)
        {
            var res = u.State.Resources;
            ApplyCardPortrait(c, u.Portrait, u.Faction);
            c.Name.text = u.UnitName;
            c.Level.text = $"Lv {res.Level}";
            if (c.XpTrack != null)
            {
                // Class XP bar: hidden when the unit has no class gauge.
                bool hasClassXp = ProgressionTracker.ClassXpProgress(u, out int cx, out int cxMax, out _);
                c.XpTrack.style.display = hasClassXp ? DisplayStyle.Flex : DisplayStyle.None;
                if (hasClassXp) SetFill(c.XpFill, cx, cxMax);
            }
            c.HpText.text = $"{res.CurrentHP}/{res.MaxHP}";
            c.StText.text = $"{res.CurrentStamina}/{res.MaxStamina}";
            SetFill(c.HpFill, res.CurrentHP, res.MaxHP);
            SetFill(c.StFill, res.CurrentStamina, res.MaxStamina);
            // CT is shown on a 0–100 scale, rounded. Anything over 100 draws a full bar.
            SetFill(c.CtFill, Mathf.RoundToInt(res.CT), 100);
            c.AtkPhy.text = res.Strength.ToString();
            c.AtkMag.text = res.Spellpower.ToString();
            var race = u.State.Race.RaceName;
            var job = u.State.Job.JobName;
            // Empty names and "Undefined" count as absent. The line joins race and job with a
            // space, shows either one alone, or is left empty.
            bool hasRace = !string.IsNullOrEmpty(race) && race != "Undefined";
            bool hasJob = !string.IsNullOrEmpty(job) && job != "Undefined";
            c.RaceClass.text = hasRace
                ? (hasJob ? race + " " + job : race)
                : (hasJob ? job : "");
            var fc = FactionColor(u.Faction);
            c.Portrait.style.borderLeftColor = c.Portrait.style.borderRightColor =
                c.Portrait.style.borderBottomColor = c.Portrait.style.borderTopColor = fc;
        }

        // Card portrait, zoomed and cropped into the card's 26%-wide slot — tweak
        // _cardPortraitZoom. A unit with no portrait falls back to a translucent tint
        // of its faction color.
        private void ApplyCardPortrait(Card c, Sprite portrait, Faction faction)
        {
            // pad = -(zoom - 100) / 2. A zoom of 140 gives -20% on every side, so the art is 140%
            // of the slot, centered, and cropped by the slot's hidden overflow. A zoom under 100
            // insets it instead.
            float pad = -(_cardPortraitZoom - 100f) / 2f;
            var fs = c.PortraitImg.style;
            fs.left = Length.Percent(pad); fs.right = Length.Percent(pad);
            fs.top = Length.Percent(pad); fs.bottom = Length.Percent(pad);
            if (portrait != null)
            {
                fs.backgroundImage = new StyleBackground(portrait);
                fs.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover); // crop-to-fill, never stretch
                fs.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
                fs.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
                c.Portrait.style.backgroundColor = new Color(0, 0, 0, 0);
            }
            else
            {
                // The image is cleared so a reused card does not keep the previous unit's
                // portrait.
                fs.backgroundImage = default;
                var f = FactionColor(faction);
                c.Portrait.style.backgroundColor = new Color(f.r, f.g, f.b, 0.3f);
            }
        }

        /// <summary>
        /// Clamped to 0–100%. A max of 0 or less draws empty.
        /// </summary>
        private static void SetFill(VisualElement fill, int cur, int max) =>
            fill.style.width = Length.Percent(max > 0 ? Mathf.Clamp01((float)cur / max) * 100f : 0);

        // Uniform corner radius.
        private static void Radius(VisualElement e, float r)
        {
            var s = e.style;
            s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = r;
        }

        private static Label MakeLabel(int size, Color color, bool bold = false)
        {
            var l = new Label { pickingMode = PickingMode.Ignore };
            l.style.fontSize = size;
            l.style.color = color;
            l.style.marginLeft = l.style.marginRight = 0;
            l.style.marginTop = l.style.marginBottom = 0;
            l.style.paddingTop = l.style.paddingBottom = 0;
            if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
            return l;
        }

        private static VisualElement Row(bool spaceBetween)
        {
            var r = new VisualElement { pickingMode = PickingMode.Ignore };
            r.style.flexDirection = FlexDirection.Row;
            r.style.alignItems = Align.Center;
            if (spaceBetween) r.style.justifyContent = Justify.SpaceBetween;
            return r;
        }

        // A stat-grid sub-column.
        private static VisualElement SubCol() => new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                flexDirection = FlexDirection.Column,
                flexGrow = 1,
                flexBasis = 0, // split the row evenly regardless of content width
            },
        };

        private static VisualElement Icon(Sprite sprite, float size)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.style.width = size; e.style.height = size;
            e.style.flexShrink = 0;
            if (sprite != null)
            {
                e.style.backgroundImage = new StyleBackground(sprite);
                e.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            }
            return e;
        }

        // A bar gauge: a dark rounded track with an absolutely-positioned fill.
        // Returned as (track, fill); callers size the track and set the fill's width.
        private (VisualElement track, VisualElement fill) Gauge(Color color)
        {
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.style.height = 7;
            track.style.marginTop = 1;
            track.style.backgroundColor = new Color(0, 0, 0, 0.55f);
            track.style.overflow = Overflow.Hidden; // clip the fill to the track
            Radius(track, 2);
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.style.position = Position.Absolute;
            fill.style.left = fill.style.top = fill.style.bottom = 0;
            PaintBar(fill.style, color);
            track.Add(fill);
            return (track, fill);
        }

        // The single bar-fill path for HP/ST/XP/CT plus the forecast segments: tints the
        // fill texture by color, or falls back to a flat backgroundColor when none is assigned.
        private void PaintBar(IStyle fs, Color color)
        {
            if (_barFill != null)
            {
                // The background colour is cleared so only the tinted texture shows.
                fs.backgroundColor = Color.clear;
                fs.backgroundImage = new StyleBackground(_barFill);
                fs.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                // Each channel is multiplied by _barTint and capped at 1, with alpha unchanged. At
                // 1.6, green 0.78 becomes 1 and red 0.30 becomes 0.48.
                fs.unityBackgroundImageTintColor = new Color(
                    Mathf.Min(1f, color.r * _barTint), Mathf.Min(1f, color.g * _barTint),
                    Mathf.Min(1f, color.b * _barTint), color.a);
            }
            else fs.backgroundColor = color;
        }

        // Zoom the portrait inside its frame via background-size/position.
        private void ApplyPortrait(VisualElement e, Sprite portrait)
        {
            var s = e.style;
            if (portrait == null) { s.backgroundImage = default; return; }
            s.backgroundImage = new StyleBackground(portrait);
            // The size is a percentage of the element. At 120 the art is 20% larger than the chip,
            // centered, and clipped by the chip's hidden overflow.
            s.backgroundSize = new BackgroundSize(Length.Percent(_portraitZoom), Length.Percent(_portraitZoom));
            s.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
            s.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
        }

        private static Color FactionColor(Faction f)
        {
            switch (f)
            {
                case Faction.Player: return new Color(0.30f, 0.55f, 1f);
                case Faction.Enemy: return new Color(1f, 0.35f, 0.35f);
                // Any faction other than Player or Enemy is gray.
                default: return new Color(0.65f, 0.65f, 0.65f);
            }
        }
    }
}
