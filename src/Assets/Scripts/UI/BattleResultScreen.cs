/*
 * Shows a post-battle results overlay through a UI Toolkit document, and it is driven entirely by
 * EventBus events. While a battle runs, the XP, affinity and siphon events add up per unit into a
 * tally, which BattleStartedEvent clears. BattleEndedEvent then rebuilds the document's root from
 * scratch. On a victory, each tallied unit gets a row in order of first appearance, with an XP bar
 * whose number Update counts up, timed level-up pulses, and a summary of other gains, followed by
 * the spoils grouped by name. On a defeat it offers Retry or the world map instead.
 */
using System.Collections.Generic;
using System.Text;
using Phalanx.Audio;
using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// Post-battle results screen. On a victory it tallies what each surviving unit earned: XP
    /// (rolling up, pulsing if they went up a level), affinity gains, and siphon. It then lists the
    /// spoils from LootRoller.LastSpoils and offers the way back to the map. The tally is fed by
    /// the units' earned-progression events for the whole battle.
    /// </summary>
    public class BattleResultScreen : MonoBehaviour
    {
        /// <summary>
        /// Scene name that ReturnToMap hands to SceneLoader.LoadScene; it can be set per instance
        /// in the inspector.
        /// </summary>
        [SerializeField] private string _worldMapScene = "WorldMap";
        /// <summary>
        /// Seconds a count-up takes for totals of 100 or more. Smaller totals finish sooner because
        /// Update never lets the rate drop below 100 / RollDuration.
        /// </summary>
        private const float RollDuration = 0.9f;

        /// <summary>
        /// Shared by the bar fill and the number label, and it is the colour Pulse restores after
        /// its flash.
        /// </summary>
        private static readonly Color XpColor = new Color(0.749f, 0.839f, 0.91f); // UITheme.Xp (0xbfd6e8)

        /// <summary>
        /// One unit's gains summed over the current battle. Levels adds up LevelsGained across
        /// events, and NewLevel holds the last positive level reported.
        /// </summary>
        private class Earned
        {
            public int Xp;
            public int Siphon;
            public int Levels;
            public int NewLevel;
            public readonly Dictionary<ElementFlags, int> Affinity = new Dictionary<ElementFlags, int>();
        }

        /// <summary>
        /// Animation state for one XP readout: Update moves Cur toward Target and writes it into
        /// the Fill width and the Num text.
        /// </summary>
        private class Roll
        {
            public int Target;
            public float Cur;
            public VisualElement Fill;
            public Label Num;
        }

        /// <summary>
        /// Only For adds to _tally and _order, and it adds to both together, so _order lists each
        /// tallied unit once, in the order of its first event.
        /// </summary>
        private readonly Dictionary<Unit, Earned> _tally = new Dictionary<Unit, Earned>();
        private readonly List<Unit> _order = new List<Unit>();
        /// <summary>
        /// Count-ups still running. Build clears this list, and Update empties it once every entry
        /// has reached its target.
        /// </summary>
        private readonly List<Roll> _rolls = new List<Roll>();

        private UIDocument _doc;

        private void Awake()
        {
            // Reuses a UIDocument on this object or adds one, so the screen always has a document
            // to build into.
            _doc = GetComponent<UIDocument>() ?? gameObject.AddComponent<UIDocument>();
            // A document without PanelSettings draws nothing, so it borrows the settings of the
            // first other active document that has them.
            if (_doc.panelSettings == null)
            {
                // Scene already has a PanelSettings? Borrow it.
                foreach (var other in FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude))
                {
                    if (other != _doc && other.panelSettings != null) { _doc.panelSettings = other.panelSettings; break; }
                }
                if (_doc.panelSettings == null)
                    Debug.LogWarning("[BattleResult] No PanelSettings found to borrow — results screen won't render.");
            }
            // The high sorting order puts the overlay above documents with lower orders.
            _doc.sortingOrder = 1000;
        }

        private void OnEnable()
        {
            EventBus.Subscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Subscribe<ClassXpGainedEvent>(OnXp);
            EventBus.Subscribe<AffinityGainedEvent>(OnAffinity);
            EventBus.Subscribe<SiphonGainedEvent>(OnSiphon);
            EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
            // Clears any screen left from before, so nothing shows until a battle ends.
            Hide();
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Unsubscribe<ClassXpGainedEvent>(OnXp);
            EventBus.Unsubscribe<AffinityGainedEvent>(OnAffinity);
            EventBus.Unsubscribe<SiphonGainedEvent>(OnSiphon);
            EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);
        }

        /// <summary>
        /// Resetting here keeps gains from an earlier battle out of this battle's results.
        /// </summary>
        private void OnBattleStarted(BattleStartedEvent e) { _tally.Clear(); _order.Clear(); Hide(); }

        /// <summary>
        /// Returns the unit's tally and creates and registers it on the unit's first event. A null
        /// unit yields null, and each caller then drops the event.
        /// </summary>
        private Earned For(Unit u)
        {
            if (u == null) return null;
            if (!_tally.TryGetValue(u, out var t)) { t = new Earned(); _tally[u] = t; _order.Add(u); }
            return t;
        }

        private void OnXp(ClassXpGainedEvent e)
        {
            var t = For(e.Unit);
            if (t == null) return;
            t.Xp += e.Amount;
            t.Levels += e.LevelsGained;
            // Only positive values overwrite NewLevel, so a later event carrying 0 keeps the level
            // already recorded.
            if (e.NewLevel > 0) t.NewLevel = e.NewLevel;
        }

        private void OnSiphon(SiphonGainedEvent e) { var t = For(e.Unit); if (t != null) t.Siphon += e.Amount; }

        private void OnAffinity(AffinityGainedEvent e)
        {
            var t = For(e.Unit);
            if (t == null) return;
            // For an element not seen yet, TryGetValue leaves cur at 0, so the first gain simply
            // stores Amount.
            t.Affinity.TryGetValue(e.Element, out var cur);
            t.Affinity[e.Element] = cur + e.Amount;
        }

        /// <summary>
        /// Builds for every result, but only a victory shows earnings and spoils.
        /// </summary>
        private void OnBattleEnded(BattleEndedEvent e) => Build(e.Result);

        // ----- BUILD -----
        private void Build(BattleResult result)
        {
            // With no root available it returns without building, and the tally is kept.
            if (_doc == null || _doc.rootVisualElement == null) return;
            bool won = result == BattleResult.Victory;
            // Clearing here stops Update from animating labels from an earlier build, which
            // root.Clear is about to remove.
            _rolls.Clear();

            var root = _doc.rootVisualElement;
            root.Clear();
            UITheme.Apply(root);
            root.style.flexGrow = 1;
            root.style.justifyContent = Justify.Center;
            root.style.alignItems = Align.Center;
            // A translucent full-screen backdrop that centres the card both ways.
            root.style.backgroundColor = new Color(0, 0, 0, 0.55f);

            var card = new VisualElement();
            card.style.minWidth = 420;
            card.style.maxWidth = 560;
            card.style.paddingTop = 18; card.style.paddingBottom = 18;
            card.style.paddingLeft = 26; card.style.paddingRight = 26;
            card.style.alignItems = Align.Center;
            PanelBg.Feather(card);

            var title = new Label(won ? "VICTORY" : "DEFEAT");
            title.style.fontSize = 34;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = won ? new Color(1f, 0.86f, 0.45f) : new Color(0.9f, 0.4f, 0.38f);
            title.style.marginBottom = 12;
            card.Add(title);

            if (won)
            {
                BuildEarnings(card);
                BuildSpoils(card);
            }
            else
            {
                var rout = new Label("Your party was routed.");
                rout.pickingMode = PickingMode.Ignore;
                rout.style.color = new Color(1f, 1f, 1f, 0.85f);
                rout.style.marginBottom = 12;
                card.Add(rout);
            }

            // buttons — Retry (defeat only) then the map/continue button.
            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.marginTop = 14;
            if (!won)
            {
                // Reloads the current scene through SceneLoader. With no SceneLoader instance the
                // click does nothing.
                var retry = new Button(() => SceneLoader.Instance?.ReloadCurrent()) { text = "Retry" };
                retry.style.marginRight = 10;
                actions.Add(retry);
            }
            var map = new Button(ReturnToMap) { text = won ? "Return to World Map" : "World Map" };
            actions.Add(map);
            card.Add(actions);

            root.Add(card);
        }

        private void BuildEarnings(VisualElement card)
        {
            // With no unit tallied, a single placeholder line stands in for the rows.
            if (_order.Count == 0)
            {
                var none = new Label("No progress earned this battle.");
                none.pickingMode = PickingMode.Ignore;
                none.style.color = new Color(1f, 1f, 1f, 0.7f); none.style.marginBottom = 6;
                card.Add(none);
                return;
            }
            foreach (var u in _order)
            {
                // Skips units that compare equal to null under Unity's rules, such as objects
                // destroyed after their events came in.
                if (u == null || !_tally.TryGetValue(u, out var e)) continue;

                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center;
                row.style.width = Length.Percent(100); row.style.marginBottom = 5;

                var name = new Label(u.UnitName);
                name.pickingMode = PickingMode.Ignore;
                name.style.color = Color.white; name.style.unityFontStyleAndWeight = FontStyle.Bold;
                name.style.minWidth = 110; name.style.flexShrink = 0;
                row.Add(name);

                // Units that earned no XP get no bar. Their row holds only the name and the
                // summary.
                if (e.Xp > 0)
                {
                    // XP bar (UITheme.Xp) with a numeric readout that rolls up. New-level pulses are
                    // scheduled relative to the build, so they land as the bar/number climbs.
                    var track = new VisualElement { pickingMode = PickingMode.Ignore };
                    track.style.width = 120; track.style.height = 10; track.style.flexShrink = 0;
                    track.style.backgroundColor = new Color(0f, 0f, 0f, 0.5f);
                    Round(track, 5);
                    var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                    fill.style.height = Length.Percent(100); fill.style.width = Length.Percent(0);
                    fill.style.backgroundColor = XpColor;
                    Round(fill, 5);
                    track.Add(fill);
                    row.Add(track);

                    var num = new Label("0 XP") { pickingMode = PickingMode.Ignore };
                    num.style.color = XpColor; num.style.marginLeft = 8; num.style.minWidth = 56; num.style.flexShrink = 0;
                    row.Add(num);

                    // Starting at 0 makes Update grow the bar and number from empty up to the
                    // total.
                    _rolls.Add(new Roll { Target = e.Xp, Cur = 0f, Fill = fill, Num = num });
                    for (int i = 0; i < e.Levels; i++)
                    {
                        // Once per level gained — the level-up sound and a pulse on the bar.
                        long at = 450 + i * 340;
                        // Level-ups are spaced 340 ms apart starting at 450 ms. For example, two
                        // levels pulse at 450 and 790 ms, which is while a large total is still
                        // climbing toward its 900 ms end.
                        fill.schedule.Execute(() => { Phalanx.Audio.AudioManager.Instance?.PlaySfx("level.up"); Pulse(fill); }).StartingIn(at);
                    }
                }

                // affinity gains + siphon
                var extra = new Label(ExtraSummary(e)) { pickingMode = PickingMode.Ignore };
                extra.style.color = new Color(0.85f, 0.78f, 0.55f);
                // Growing into the rest of the row and aligning right pushes the summary to the
                // card's right edge.
                extra.style.unityTextAlign = TextAnchor.MiddleRight; extra.style.flexGrow = 1; extra.style.marginLeft = 10;
                row.Add(extra);
                card.Add(row);
            }
        }

        private void BuildSpoils(VisualElement card)
        {
            // The spoils come from LootRoller's static LastSpoils. If that is null or empty, the
            // whole Spoils section is left out.
            var spoils = LootRoller.LastSpoils;
            if (spoils == null || spoils.Count == 0) return;
            var head = new Label("Spoils") { pickingMode = PickingMode.Ignore };
            head.style.marginTop = 10; head.style.marginBottom = 4;
            head.style.unityFontStyleAndWeight = FontStyle.Bold; head.style.color = new Color(0.86f, 0.72f, 0.42f);
            card.Add(head);
            // Coalesce duplicate drops into "Name ×N".
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var item in spoils)
            {
                if (item == null) continue;
                // Falls back to the asset's own name when DisplayName is empty. Grouping is by
                // this string, so different items that share a name merge into one line.
                var name = string.IsNullOrEmpty(item.DisplayName) ? item.name : item.DisplayName;
                if (counts.TryGetValue(name, out var c)) counts[name] = c + 1;
                else { counts[name] = 1; order.Add(name); }
            }
            foreach (var name in order)
            {
                // For example, three drops named "Fang" show as "Fang   ×3", while a single drop
                // shows only its name.
                var line = new Label(counts[name] > 1 ? $"{name}   ×{counts[name]}" : name) { pickingMode = PickingMode.Ignore };
                line.style.color = new Color(1f, 1f, 1f, 0.9f);
                card.Add(line);
            }
        }

        /// <summary>
        /// Joins a level-up marker, each positive affinity gain and the siphon gain, with three
        /// spaces between them. It returns an empty string when nothing qualifies. Affinity entries
        /// appear in the dictionary's enumeration order.
        /// </summary>
        private static string ExtraSummary(Earned e)
        {
            var sb = new StringBuilder();
            if (e.Levels > 0) sb.Append($"▲ Lv {e.NewLevel}");
            foreach (var kv in e.Affinity)
            {
                if (kv.Value <= 0) continue;
                if (sb.Length > 0) sb.Append("   ");
                sb.Append($"+{kv.Value} {kv.Key}");
            }
            if (e.Siphon > 0) { if (sb.Length > 0) sb.Append("   "); sb.Append($"+{e.Siphon} Siphon"); }
            return sb.ToString();
        }

        // Counts the XP numbers up toward their totals.
        private void Update()
        {
            if (_rolls.Count == 0) return;
            bool any = false;
            foreach (var r in _rolls)
            {
                // A finished roll is left alone and does not keep the loop marked as active.
                if (r.Cur >= r.Target) continue;
                any = true;
                // Worked example: a Target of 450 gives 500 per second and takes 0.9 s, while a
                // Target of 45 gives about 111 per second and finishes in about 0.4 s.
                float perSec = Mathf.Max(r.Target, 100) / RollDuration;
                // Clamping to Target makes the last frame land exactly on the total, which also
                // stops the roll.
                r.Cur = Mathf.Min(r.Target, r.Cur + perSec * Time.deltaTime);
                r.Num.text = $"{Mathf.RoundToInt(r.Cur)} XP";
                // The guard avoids dividing by zero if a roll ever has a Target of 0.
                r.Fill.style.width = Length.Percent(r.Target > 0 ? r.Cur / r.Target * 100f : 0f);
            }
            // Once no roll moved this frame, the list is emptied so later frames return at the
            // top.
            if (!any) _rolls.Clear();
        }

        // Level-up feedback on the bar: a quick brightening, settling back to the silver.
        private static void Pulse(VisualElement fill)
        {
            // Flashes the fill white, and a scheduled callback restores XpColor 120 ms later.
            fill.style.backgroundColor = Color.white;
            fill.schedule.Execute(() => { fill.style.backgroundColor = XpColor; }).StartingIn(120);
        }

        /// <summary>
        /// Sets the same radius on all four corners with one chained assignment.
        /// </summary>
        private static void Round(VisualElement ve, float r) =>
            ve.style.borderTopLeftRadius = ve.style.borderTopRightRadius = ve.style.borderBottomRightRadius = ve.style.borderBottomLeftRadius = r;
        private void ReturnToMap()
        {
            // Switches the game state to exploration before the scene loads. With no
            // GameStateManager the switch is skipped, but the load is still tried.
            GameStateManager.Instance?.Transition(new Core.States.ExplorationState());
            if (SceneLoader.Instance != null) SceneLoader.Instance.LoadScene(_worldMapScene);
            else Debug.LogError("[BattleResult] No SceneLoader to return to the world map.");
        }

        /// <summary>
        /// Only empties the visual tree. The tally and the pending rolls are left as they are.
        /// </summary>
        private void Hide() { if (_doc != null && _doc.rootVisualElement != null) _doc.rootVisualElement.Clear(); }
    }
}
