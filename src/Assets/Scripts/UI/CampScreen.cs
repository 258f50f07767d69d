/*
 * Builds the camp UI in code with UI Toolkit. It has a roster page of party cards and, for one
 * chosen member, a tabbed sheet that edits that member's equipment, ability loadout, class and
 * learned content. Opening a sheet copies the member's actives into a fresh CharacterState.
 * Ability equips and unequips edit that state and are then snapshotted back into the member's
 * LoadoutData, while movement, passive and gear changes write to LoadoutData directly. Memory use
 * and capacity are recomputed from the live loadout on every check, and each change rebuilds the
 * affected views. The root element is cleared and rebuilt on every page switch, so the tooltip and
 * save overlay are re-attached when next used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Phalanx.Audio;
using Phalanx.Core;
using Phalanx.Data;
using Phalanx.Party;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// CAMP — pick a character from your party (a grid of cards), then a tabbed sheet:
    /// equipment, an ability loadout under a Memory budget (actives + movement +
    /// passives), class progression, the evolution chain and an ability library to
    /// learn from, plus a manual Save point.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class CampScreen : MonoBehaviour
    {
        /// <summary>
        /// Used to build party members when PartyState.Instance is null; null entries are skipped.
        /// </summary>
        [SerializeField] private UnitTemplateSO[] _fallbackParty;
        /// <summary>
        /// Passed to UnitBuilder.PopulateActives each time a sheet opens.
        /// </summary>
        [SerializeField] private AbilityData _fallbackAttack;
        /// <summary>
        /// Scene name handed to SceneLoader by the roster's World Map button.
        /// </summary>
        [SerializeField] private string _backScene = "WorldMap";
        [SerializeField] private StyleSheet _styleSheet; // assign in the Inspector

        /// <summary>
        /// Declaration order matters: BuildTabBar adds one button per value in
        /// System.Enum.GetValues order, and RefreshTabBar matches each button's child index against
        /// the integer value of _tab, so Equipment is index 0 and Library index 4.
        /// </summary>
        enum Tab { Equipment, Loadout, Class, Evolution, Library }

        /// <summary>
        /// Cached in Awake; every page and overlay is built under its rootVisualElement.
        /// </summary>
        private UIDocument _doc;

        // Right-click on an empty area of the camp screen (i.e. not captured by any
        // button or card, since those bubble up and stop the event) → close the save
        // menu if it's open; otherwise back to the roster. Cancel/back gesture only.
        private void OnRootRightClick(PointerDownEvent e)
        {
            // Only the secondary button, index 1, is handled; left clicks pass through untouched.
            if (e.button != 1) return;
            if (_saveMenuOpen) { CloseSaveMenu(); e.StopPropagation(); return; }
            // On the roster page _sheetMember is null, so a right-click there does nothing.
            if (_sheetMember != null) { ShowRoster(); e.StopPropagation(); }
        }
        /// <summary>
        /// Member whose details fill the roster's top panel; kept across roster rebuilds while it
        /// is still in the member list.
        /// </summary>
        private PartyMember _hoverMember;
        private VisualElement _rosterDetail;
        /// <summary>
        /// Party order shared by the roster grid and CycleUnit; reloaded on each ShowRoster.
        /// </summary>
        private List<PartyMember> _members;
        /// <summary>
        /// Null while the roster page is showing; set by OpenSheet and read by the sheet builders.
        /// </summary>
        private PartyMember _sheetMember;
        /// <summary>
        /// Working copy of the member's spellbook and active loadout, recreated by OpenSheet;
        /// active equips live here until Persist snapshots them into the member's LoadoutData.
        /// </summary>
        private CharacterState _state;
        /// <summary>
        /// OpenSheet resets this to Loadout, but it survives ShowSheet rebuilds such as a class
        /// switch.
        /// </summary>
        private Tab _tab = Tab.Loadout;
        private VisualElement _tabBar, _tabContent;
        private VisualElement _banner;
        private Label _crumb;
        /// <summary>
        /// Kept across tab renders so returning to the library restores the filter text.
        /// </summary>
        private string _librarySearch = "";
        /// <summary>
        /// Keyed by column and title, such as "known:Active" or "learn:Passive"; a missing key
        /// means the section is open.
        /// </summary>
        private Dictionary<string, bool> _sectionOpen = new Dictionary<string, bool>();
        private ScrollView _learnScroll;
        private Label _saveFeedback;
        /// <summary>
        /// Siphon price for learning any one ability, movement mode or passive.
        /// </summary>
        private const int LearnCost = 50;
        private Label _siphonLabel;
        private VisualElement _knownList, _learnList;
        private VisualElement _slotRow;
        private VisualElement _libraryList;
        private VisualElement _memMeter;
        private Label _slotHeader;
        /// <summary>
        /// Only the empty meter cells, in order; PreviewMeter recolours the first few of them to
        /// show where an incoming ability would land.
        /// </summary>
        private List<VisualElement> _freeCells = new List<VisualElement>();
        private static readonly Color MemEmpty = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color MemFits = new Color(0.88f, 0.62f, 0.22f);
        private static readonly Color MemOver = new Color(0.82f, 0.28f, 0.22f);

        /// <summary>
        /// Display order of the Worn column; the accessory label appears twice because items of
        /// slot Accessory are split across Accessory1 and Accessory2 by EquipEntries.
        /// </summary>
        private static readonly (EquipmentSlot slot, string name)[] SlotRows =
        {
            (EquipmentSlot.MainHand, "Main Hand"), (EquipmentSlot.OffHand, "Off Hand"),
            (EquipmentSlot.Head, "Head"), (EquipmentSlot.Chest, "Chest"),
            (EquipmentSlot.Legs, "Legs"), (EquipmentSlot.Feet, "Feet"),
            (EquipmentSlot.Accessory1, "Accessory"), (EquipmentSlot.Accessory2, "Accessory")
        };

        // Drag-ghost + custom tooltip for equipped-slot tiles. No Tooltip Manager:
        // tile content clips and the native tooltip can't fit it.
        private VisualElement _dragGhost;
        /// <summary>
        /// Key of the tile under a pressed pointer; the move and up handlers of every other tile
        /// ignore events while it names a different key.
        /// </summary>
        private string _dragId;
        /// <summary>
        /// False until the pointer has moved 6 pixels from _dragStart; while true, tooltips stay
        /// hidden.
        /// </summary>
        private bool _dragging;
        private Vector2 _dragStart;
        private VisualElement _tip;
        private Label _tipLabel;

        // Manual save point — the detail panel's Save button goes to an overlay
        // menu of save slots. Built on first use, reused after.
        private VisualElement _saveMenuPanel;
        private VisualElement _saveMenuBox;
        /// <summary>
        /// Lets a right-click close the save overlay before it navigates back.
        /// </summary>
        private bool _saveMenuOpen;

        // ============================================================
        //  MEMORY costs
        //  A missing ability counts as 1; authored costs never go below 0.
        // ============================================================
        private int MemCost(AbilityData ab)
        {
            if (ab == null) return 1;
            return Mathf.Max(0, ab.MemoryCost);
        }

        /// <summary>
        /// Unlike an ability, a missing movement mode costs nothing.
        /// </summary>
        private int MovementCost(MovementModeSO m)
        {
            if (m == null) return 0;
            return Mathf.Max(0, m.MemoryCost);
        }

        private int PassiveCost(PassiveSO p)
        {
            if (p == null) return 0;
            return Mathf.Max(0, p.Cost);
        }

        /// <summary>
        /// Sums three parts: each active in _state's loadout through the spellbook, the one
        /// equipped movement, and the equipped passives. For example, actives costing 2 and 3, a
        /// movement of 1 and one passive of 2 use 8.
        /// </summary>
        private int UsedMemory()
        {
            int used = 0;
            // Actives are read from the working state rather than LoadoutData, so an equip not yet
            // snapshotted already counts.
            foreach (string id in _state.Loadout.Actives) used += MemCost(_state.Spellbook.Get(id));
            used += MovementCost(EquippedMovement());
            // Passives that don't resolve, or any passive when GameContent is absent, add 0.
            foreach (string pid in EquippedPassiveIds()) used += PassiveCost(GameContent.Instance?.Passive(pid));
            return used;
        }

        /// <summary>
        /// Capacity is the MemoryContext default plus each effective equipment item's MemoryBonus,
        /// plus the bonus of each equipped passive's effect.
        /// </summary>
        private int TotalMemory()
        {
            int total = new MemoryContext().Memory;
            foreach (EquipmentItemSO it in UnitBuilder.EffectiveEquipment(_sheetMember))
                total += it.MemoryBonus;
            // Equipped passives raise Memory, so the sheet meter must count them too.
            foreach (string pid in EquippedPassiveIds())
            {
                PassiveSO pd = GameContent.Instance?.Passive(pid);
                // A fresh effect is created on each call only to read its bonus; a passive without
                // an effect adds nothing.
                PassiveEffect eff = pd != null ? pd.CreateEffect() : null;
                if (eff != null) total += eff.MemoryBonus;
            }
            return total;
        }

        /// <summary>
        /// False for a null ability; otherwise true when the cost fits in what is left, so an exact
        /// fill is allowed, e.g. 8 used plus a cost of 2 against 10 total.
        /// </summary>
        private bool CanFit(AbilityData ab)
        {
            return ab != null && UsedMemory() + MemCost(ab) <= TotalMemory();
        }

        /// <summary>
        /// Returns null without GameContent; otherwise the result of looking up the loadout's
        /// movement key.
        /// </summary>
        private MovementModeSO EquippedMovement()
        {
            GameContent gc = GameContent.Instance;
            if (gc == null) return null;
            return gc.Movement(_sheetMember?.Loadout?.Movement);
        }

        /// <summary>
        /// Known movement modes: the effective race's mode first, then each learned key in order,
        /// deduplicated by Key so the race mode is not listed twice.
        /// </summary>
        private IEnumerable<MovementModeSO> MovementLibrary()
        {
            HashSet<string> seen = new HashSet<string>();
            RaceDataSO eff = UnitBuilder.EffectiveRace(_sheetMember);
            if (eff != null && eff.Movement != null && seen.Add(eff.Movement.Key)) yield return eff.Movement;
            ProgressionData prog = _sheetMember?.Progression;
            GameContent gc = GameContent.Instance;
            if (prog != null && gc != null)
                foreach (string key in prog.LearnedMovement)
                {
                    MovementModeSO m = gc.Movement(key);
                    // Learned keys that GameContent cannot resolve are skipped.
                    if (m != null && seen.Add(m.Key)) yield return m;
                }
        }

        /// <summary>
        /// Same shape as MovementLibrary: template passives first, then learned ones, deduplicated
        /// by Key.
        /// </summary>
        private IEnumerable<PassiveSO> PassiveLibrary()
        {
            HashSet<string> seen = new HashSet<string>();
            UnitTemplateSO t = _sheetMember?.Template;
            if (t != null && t.Passives != null)
                foreach (PassiveSO p in t.Passives)
                    if (p != null && seen.Add(p.Key)) yield return p;
            ProgressionData prog = _sheetMember?.Progression;
            GameContent gc = GameContent.Instance;
            if (prog != null && gc != null)
                foreach (string key in prog.LearnedPassives)
                {
                    PassiveSO p = gc.Passive(key);
                    if (p != null && seen.Add(p.Key)) yield return p;
                }
        }

        /// <summary>
        /// With an explicit passive choice the loadout's own list is returned, so callers see the
        /// live list; otherwise it returns a new list of the template's passive keys in template
        /// order.
        /// </summary>
        private List<string> EquippedPassiveIds()
        {
            LoadoutData lo = _sheetMember?.Loadout;
            if (lo != null && lo.PassivesChosen) return lo.Passives ?? new List<string>();
            // Template fallback: the state already carries them.
            List<string> ids = new List<string>();
            UnitTemplateSO t = _sheetMember?.Template;
            if (t != null && t.Passives != null)
                foreach (PassiveSO p in t.Passives)
                    if (p != null) ids.Add(p.Key);
            return ids;
        }

        /// <summary>
        /// Writes to the sheet header's status label; does nothing before a sheet has built it.
        /// </summary>
        private void Feedback(string s) { if (_saveFeedback != null) _saveFeedback.text = s; }

        private static void PlayClick()
        {
            AudioManager.Instance?.PlaySfx("menu.select");
        }

        // Slots + memory meter for the selected unit. Celeste tile row: charged
        // actives, then movement, then passives.
        private void RefreshSlots()
        {
            // All three parts are read fresh so the tiles reflect the current loadout.
            IReadOnlyList<string> actives = _state.Loadout.Actives;
            MovementModeSO mv = EquippedMovement();
            List<string> passives = EquippedPassiveIds();

            // Header and meter are refreshed before the tiles, so the early return on an empty
            // loadout still updates the totals.
            _slotHeader.text = $"Loadout   ({UsedMemory()}/{TotalMemory()} Memory)";
            RefreshMemoryMeter();

            // Actives fill a 2-wide grid; movement + passives take one slot each.
            _slotRow.Clear();
            // Clears any drop-zone tint left by a drag.
            _slotRow.style.backgroundColor = Color.clear;
            if (actives.Count == 0 && mv == null && passives.Count == 0)
            {
                _slotRow.Add(Lbl("Nothing equipped — click from the library.", "sub"));
                return;
            }
            // Each active becomes a slot tile; an id the spellbook cannot resolve shows as an
            // empty placeholder card.
            foreach (string id in actives) _slotRow.Add(Half(SlotFrame(id)));
            if (mv != null) _slotRow.Add(Half(MovementRow(mv)));
            foreach (string pid in passives)
            {
                PassiveSO px = GameContent.Instance?.Passive(pid);
                // Unresolved passive keys get no tile.
                if (px != null) _slotRow.Add(Half(PassiveRow(px)));
            }
        }

        // Celeste invMeter: one 12px segment per unit of Memory — filled cells are
        // the tile/passive/movement costs in equip order, free cells after.
        private void RefreshMemoryMeter()
        {
            // _freeCells is rebuilt together with the meter, so previews always point at cells
            // that are on screen.
            _memMeter.Clear();
            _freeCells.Clear();
            int total = TotalMemory();
            int used = 0;
            foreach (string id in _state.Loadout.Actives)
            {
                AbilityData ab = _state.Spellbook.Get(id);
                int c = MemCost(ab);
                Color col = IconColor(ab);
                // Each loop also stops at total, so an overfull loadout draws only total cells and
                // leaves no free ones; e.g. 12 used of 10 draws ten filled cells.
                for (int k = 0; k < c && used < total; k++, used++) _memMeter.Add(MemCell(col));
            }
            MovementModeSO mvM = EquippedMovement();
            // Movement cells follow the actives in the movement swatch colour.
            for (int k = 0; k < MovementCost(mvM) && used < total; k++, used++)
                _memMeter.Add(MemCell(MovementSwatch));
            // The passive cost counts down, and cells stop once the meter is full.
            foreach (string pid in EquippedPassiveIds())
                for (int k = PassiveCost(GameContent.Instance?.Passive(pid)); k > 0 && used < total; k--, used++)
                    _memMeter.Add(MemCell(PassiveSwatch));
            // Whatever remains up to total becomes an empty cell recorded for previews; with 7 of
            // 10 used, three free cells.
            for (; used < total; used++)
            {
                VisualElement free = MemCell(MemEmpty);
                _freeCells.Add(free);
                _memMeter.Add(free);
            }
        }

        /// <summary>
        /// flexGrow 1 makes cells share the meter's width evenly, so more total Memory means
        /// narrower cells.
        /// </summary>
        private static VisualElement MemCell(Color col)
        {
            VisualElement c = new VisualElement();
            c.style.flexGrow = 1f;
            c.style.height = 12f;
            // Thin gaps between cells.
            c.style.marginRight = 2f;
            c.style.borderTopLeftRadius = 2f;
            c.style.borderTopRightRadius = 2f;
            c.style.borderBottomLeftRadius = 2f;
            c.style.borderBottomRightRadius = 2f;
            c.style.backgroundColor = col;
            return c;
        }

        // Preview the meter for an incoming ability: a filled cell holds the space
        // it would occupy — amber when it fits, red when it would overflow Memory.
        private void PreviewMeter(AbilityData ab)
        {
            // Null clears the preview; the drag handler passes null whenever the pointer is off
            // the equip zone.
            if (ab == null) { ClearMeterPreview(); return; }
            // An ability already in the loadout costs nothing more, so dragging it highlights no
            // cells.
            bool equipped = _state.Loadout.HasActive(SpellbookLayer.KeyOf(ab));
            int cost = equipped ? 0 : MemCost(ab);
            bool fits = equipped || UsedMemory() + cost <= TotalMemory();
            // Colours the first cost free cells. If cost exceeds the free cells, only those exist
            // to colour and fits is false, so they show red. Example: 3 free cells and a cost of 2
            // turn two cells amber.
            for (int k = 0; k < _freeCells.Count; k++)
                _freeCells[k].style.backgroundColor = k < cost ? (fits ? MemFits : MemOver) : MemEmpty;
        }

        private void ClearMeterPreview()
        {
            foreach (VisualElement c in _freeCells) c.style.backgroundColor = MemEmpty;
        }

        // Celeste library rows: active then reaction, each list alphabetical; a
        // reaction-only ability lists under Reactions.
        private static bool IsReaction(AbilityData a) { return a.ReactionOnly || a.UsableAsReaction; }

        /// <summary>
        /// Rebuilds the Loadout tab's library from _state's spellbook: actives, reactions,
        /// passives, then movement, each under a counted header.
        /// </summary>
        private void RefreshLibrary()
        {
            // The hovered card is about to be destroyed, so its tooltip would otherwise stay up.
            HideTip();
            _libraryList.Clear();
            // Null spellbook entries are dropped before grouping.
            List<AbilityData> known = _state.Spellbook.Abilities.Where(a => a != null).ToList();
            AddGroup("Active", known.Where(a => !IsReaction(a)));
            AddGroup("Reaction", known.Where(IsReaction));
            AddPassiveGroup();
            AddMovementGroup();
        }

        // Celeste reorderPopup headers: "TITLE  (N)".
        private VisualElement GroupHeader(string title, int count)
        {
            // Full width, so the wrapping two-column layout starts a new row under the header.
            Label l = Lbl($"{title}  ({count})", "sub");
            l.style.width = Length.Percent(100);
            l.style.marginTop = 8;
            l.style.marginBottom = 2;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.color = new Color(0.64f, 0.49f, 0.29f);
            return l;
        }

        /// <summary>
        /// Also full width, so the empty note sits on its own row.
        /// </summary>
        private VisualElement NoneRow(string text)
        {
            Label l = Lbl(text, "sub");
            l.style.width = Length.Percent(100);
            l.style.opacity = 0.45f;
            l.style.marginLeft = 6;
            return l;
        }

        // Celeste grids are 2-wide at 48% each; entries sit in plain Wrap rows,
        // never grid-column spans (which hang the layout).
        private static VisualElement Half(VisualElement card)
        {
            // Two 48% cards fit per wrapped row; SpaceBetween on the containers spreads the
            // leftover 4% between them.
            card.style.width = Length.Percent(48);
            return card;
        }

        private void AddGroup(string title, IEnumerable<AbilityData> items)
        {
            // Sorted by AbilityName; an empty group still gets its header and a none row.
            List<AbilityData> list = items.OrderBy(a => a.AbilityName).ToList();
            _libraryList.Add(GroupHeader(title, list.Count));
            if (list.Count == 0) { _libraryList.Add(NoneRow("— none learned —")); return; }
            foreach (AbilityData ability in list)
                _libraryList.Add(Half(LibraryRow(ability)));
        }

        private void AddMovementGroup()
        {
            List<MovementModeSO> list = MovementLibrary().ToList();
            _libraryList.Add(GroupHeader("Movement", list.Count));
            if (list.Count == 0) { _libraryList.Add(NoneRow("— none — (slither floor)")); return; }
            foreach (MovementModeSO m in list) _libraryList.Add(Half(MovementRow(m)));
        }

        private void AddPassiveGroup()
        {
            List<PassiveSO> list = PassiveLibrary().ToList();
            _libraryList.Add(GroupHeader("Passive", list.Count));
            if (list.Count == 0) { _libraryList.Add(NoneRow("— none learned —")); return; }
            foreach (PassiveSO p in list) _libraryList.Add(Half(PassiveRow(p)));
        }

        /// <summary>
        /// Falls back to the asset name when no display name is authored.
        /// </summary>
        private static string MovementName(MovementModeSO m) { return string.IsNullOrEmpty(m.DisplayName) ? m.name : m.DisplayName; }
        private static string PassiveName(PassiveSO p) { return string.IsNullOrEmpty(p.DisplayName) ? p.name : p.DisplayName; }
        private static readonly Color MovementSwatch = new Color(0.32f, 0.50f, 0.72f);
        private static readonly Color PassiveSwatch = new Color(0.45f, 0.62f, 0.38f);

        // Movement tile: click toggles it as the one equipped movement.
        private VisualElement MovementRow(MovementModeSO m)
        {
            // Equipped means the loadout's movement key equals this mode's Key; only one key is
            // stored, so at most one movement tile is highlighted.
            bool equipped = _sheetMember.Loadout != null && _sheetMember.Loadout.Movement == m.Key;
            // No stamina value is passed, so movement cards show no stamina tag.
            VisualElement card = LoadoutCard(m.Icon, MovementSwatch, MovementName(m), MovementCost(m), null, equipped);
            AttachTip(card, MovementTooltip(m));
            // Clicks toggle directly; movement and passive tiles are not draggable, unlike ability
            // tiles.
            card.RegisterCallback<ClickEvent>(_ => ToggleMovement(m));
            return card;
        }

        // Passive tile: click toggles it in the equipped passive set.
        private VisualElement PassiveRow(PassiveSO p)
        {
            // Checked against the effective passive list, which covers template defaults before
            // any choice is made.
            bool equipped = EquippedPassiveIds().Contains(p.Key);
            // No icon is passed, so passive cards always show the colour swatch.
            VisualElement card = LoadoutCard(null, PassiveSwatch, PassiveName(p), PassiveCost(p), null, equipped);
            AttachTip(card, PassiveTooltip(p));
            card.RegisterCallback<ClickEvent>(_ => TogglePassive(p));
            return card;
        }

        /// <summary>
        /// Clicking the equipped mode clears it, and any other mode replaces it if Memory allows.
        /// The resulting key is written to LoadoutData and mirrored into _state's loadout.
        /// </summary>
        private void ToggleMovement(MovementModeSO m)
        {
            LoadoutData lo = _sheetMember.Loadout;
            if (lo == null) return;
            if (lo.Movement == m.Key) lo.Movement = null;
            else
            {
                // The current movement's cost is subtracted because it is being swapped out: with
                // 9 used including a movement of 2 and a total of 10, a mode costing 3 gives 9 - 2
                // + 3 = 10 and fits.
                if (UsedMemory() - MovementCost(EquippedMovement()) + MovementCost(m) > TotalMemory())
                {
                    Feedback("Not enough Memory.");
                    return;
                }
                lo.Movement = m.Key;
            }
            // Keeps the working state in step with LoadoutData.
            _state.Loadout.SetMovement(lo.Movement);
            PlayClick();
            RefreshSlots();
            RefreshLibrary();
        }

        /// <summary>
        /// Removing a passive never needs Memory; adding one needs its cost free in the current
        /// total.
        /// </summary>
        private void TogglePassive(PassiveSO p)
        {
            LoadoutData lo = _sheetMember.Loadout;
            if (lo == null) return;
            if (lo.Passives == null) lo.Passives = new List<string>();
            if (!lo.PassivesChosen)
            {
                // First edit: seed the chosen set from the template defaults.
                lo.Passives.Clear();
                UnitTemplateSO t = _sheetMember.Template;
                if (t != null && t.Passives != null)
                    foreach (PassiveSO tp in t.Passives)
                        if (tp != null && !lo.Passives.Contains(tp.Key)) lo.Passives.Add(tp.Key);
                // The flag is set before the Memory check below, so even a refused add leaves the
                // seeded template set as the explicit choice.
                lo.PassivesChosen = true;
            }
            // Keys are compared as strings; Remove drops the first match.
            if (lo.Passives.Contains(p.Key)) lo.Passives.Remove(p.Key);
            else
            {
                // UsedMemory now reads the seeded list, so the template passives already count
                // toward used Memory.
                if (UsedMemory() + PassiveCost(p) > TotalMemory())
                {
                    Feedback("Not enough Memory.");
                    return;
                }
                lo.Passives.Add(p.Key);
            }
            PlayClick();
            RefreshSlots();
            RefreshLibrary();
        }

        /// <summary>
        /// Lists only the movement traits that are set: blink, a positive range bonus, a positive
        /// climb height.
        /// </summary>
        private string MovementTooltip(MovementModeSO m)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(MovementName(m));
            sb.Append($"   ·   {MovementCost(m)} Memory   ·   Movement");
            if (m.Teleports) sb.Append("\nBlink — reach any in-sight tile in range");
            if (m.RangeBonus > 0) sb.Append($"\n+{m.RangeBonus} move range");
            if (m.ClimbHeight > 0) sb.Append($"\nClimbs walls up to {m.ClimbHeight} high");
            sb.Append("\n\n(Click to equip / unequip — one at a time)");
            return sb.ToString();
        }

        /// <summary>
        /// The description line appears only when one is authored.
        /// </summary>
        private string PassiveTooltip(PassiveSO p)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(PassiveName(p));
            sb.Append($"   ·   {PassiveCost(p)} Memory   ·   Passive");
            if (!string.IsNullOrEmpty(p.Description))
            {
                sb.Append('\n');
                sb.Append(p.Description);
            }
            sb.Append("\n\n(Click to equip / unequip)");
            return sb.ToString();
        }

        /// <summary>
        /// A header line of name, category and Memory, an optional description, then a stats line
        /// where charge and area appear only when positive.
        /// </summary>
        private string AbilityTooltip(AbilityData ab)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ab.AbilityName);
            sb.Append(ab.Category == AbilityCategory.Mental ? "   ·   Mental" : "   ·   Physical");
            sb.Append($"   ·   {MemCost(ab)} Memory");
            if (!string.IsNullOrEmpty(ab.Description))
            {
                sb.Append('\n');
                sb.Append(ab.Description);
            }
            sb.Append('\n');
            sb.Append($"Stamina {ab.StaminaCost}");
            if (ab.ChargeTicks > 0) sb.Append($"   ·   Charge {ab.ChargeTicks}");
            sb.Append($"   ·   Range {ab.Range}");
            if (ab.AreaRadius > 0) sb.Append($"   ·   Area {ab.AreaRadius}");
            // Power comes from the first present part in the order damage, heal, lifegain; with
            // none of them it is 0 and the power tag is left out.
            int power = ab.Damage != null ? ab.Damage.Power
                      : ab.HealPart != null ? ab.HealPart.Power
                      : ab.LifegainPart != null ? ab.LifegainPart.Power
                      : 0;
            // Labelled Heal only for an ability that heals and deals no damage; a heal that also
            // damages shows Power.
            if (power > 0) sb.Append($"   ·   {(ab.IsHealing && !ab.DealsDamage ? "Heal" : "Power")} {power}");
            if (IsReaction(ab)) sb.Append("\nUsable as a reaction");
            return sb.ToString();
        }

        // Loadout card shared by camp slots AND library so tiles are interchangeable
        // in drag: ICON (38px) │ MEMORY PIPS │ NAME │ stamina (abilities only).
        // Min-height 46px.
        private VisualElement LoadoutCard(Sprite icon, Color iconColor, string name,
                                          int memoryCost, int? staminaCost, bool equipped)
        {
            // Equipped cards get a translucent gold tint, others a faint white one.
            VisualElement card = Div("card");
            card.style.flexDirection = FlexDirection.Row;
            card.style.alignItems = Align.Center;
            card.style.minHeight = 46;
            card.style.marginBottom = 6;
            card.style.paddingLeft = 5;
            card.style.paddingRight = 9;
            card.style.paddingTop = 4;
            card.style.paddingBottom = 4;
            Round(card, 6);
            card.style.backgroundColor = equipped ? new Color(162f / 255f, 126f / 255f, 73f / 255f, 0.22f)
                                                  : new Color(1f, 1f, 1f, 0.05f);

            VisualElement sw = new VisualElement();
            sw.style.width = 38;
            sw.style.height = 38;
            sw.style.flexShrink = 0;
            Round(sw, 5);
            // A sprite replaces the swatch colour; without one the given colour fills it.
            if (icon != null) sw.style.backgroundImage = new StyleBackground(icon);
            else sw.style.backgroundColor = iconColor;
            card.Add(sw);
            card.Add(MemoryPips(memoryCost));

            Label label = Flow(Lbl(name, "body"));
            label.style.fontSize = 14;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            label.style.marginLeft = 7;
            card.Add(label);
            // Only ability cards pass a stamina value; movement and passive cards pass null.
            if (staminaCost.HasValue)
            {
                Label st = new Label(staminaCost.Value.ToString());
                st.AddToClassList("chip-val");
                st.style.fontSize = 15;
                st.style.color = TagGold;
                st.style.flexShrink = 0;
                st.style.marginLeft = 6;
                card.Add(st);
            }
            return card;
        }

        // Celeste slot.tscn memoryIcon: a row of tiny gold squares, one per Memory
        // pip — its own full-height cell, separate from the name. Capped at 8.
        private static VisualElement MemoryPips(int cost)
        {
            VisualElement pips = new VisualElement();
            pips.style.flexDirection = FlexDirection.Row;
            pips.style.alignItems = Align.Center;
            pips.style.flexShrink = 0;
            pips.style.marginLeft = 7;
            pips.style.minWidth = 33; // holds 3 pips steady so the name never shifts when absent
            // Costs above 8 draw 8 pips and negative costs draw none, e.g. a cost of 12 shows 8;
            // each pip takes 8 + 3 = 11 pixels, so three fill the 33 minimum width.
            int n = Mathf.Clamp(cost, 0, 8);
            for (int k = 0; k < n; k++)
            {
                VisualElement px = new VisualElement();
                px.style.width = 8;
                px.style.height = 8;
                px.style.marginRight = 3;
                Round(px, 4);
                px.style.backgroundColor = TagGold;
                pips.Add(px);
            }
            return pips;
        }

        // Camp slot tile for an equipped active; an empty placeholder card when unknown.
        private VisualElement SlotFrame(string id)
        {
            // A null id is treated like an unknown one.
            AbilityData ability = id != null ? _state.Spellbook.Get(id) : null;
            if (ability == null)
            {
                // Empty slot. A card, Celeste-style.
                VisualElement c = Div("card");
                c.style.minHeight = 46;
                c.Add(Lbl("—", "body"));
                return c;
            }
            VisualElement card = LoadoutCard(ability.Icon, IconColor(ability), ability.AbilityName,
                MemCost(ability), ability.StaminaCost, true);
            // The remove hint is appended because clicking an equipped tile goes through
            // ToggleEquip, which unequips it.
            AttachTip(card, AbilityTooltip(ability) + "\n\n(Click to remove)");
            // Marked as coming from the equipped set, so dropping it off the equip zone unequips
            // it.
            MakeDraggable(card, id, true);
            return card;
        }

        // Library data slot — highlighted when already equipped.
        private VisualElement LibraryRow(AbilityData ability)
        {
            // The spellbook key, not the display name, identifies the ability in the loadout.
            string key = SpellbookLayer.KeyOf(ability);
            bool equipped = _state.Loadout.HasActive(key);
            VisualElement card = LoadoutCard(ability.Icon, IconColor(ability), ability.AbilityName,
                MemCost(ability), ability.StaminaCost, equipped);
            AttachTip(card, AbilityTooltip(ability));
            // Dropping on the equip zone equips, and a plain click toggles, so clicking an entry
            // that is already equipped removes it.
            MakeDraggable(card, key, false);
            return card;
        }

        // Click an unequipped library ability to load it into a slot;
        // click a loaded ability in a slot to remove it.
        private void ToggleEquip(string id)
        {
            // Reached from a pointer release that never crossed the drag threshold.
            if (_state.Loadout.HasActive(id)) Unequip(id);
            else Equip(id);
        }

        // ----- drag & drop (PointerEvent capture = reliable) -----

        private void Equip(string id)
        {
            // An id the spellbook cannot resolve skips the Memory check and is still passed to
            // EquipActive.
            AbilityData incoming = _state.Spellbook.Get(id);
            // A refused equip leaves the loadout unchanged and reports in the header.
            if (incoming != null && !CanFit(incoming)) { if (_saveFeedback != null) _saveFeedback.text = "Not enough Memory."; return; }
            _state.Loadout.EquipActive(id);
            PlayClick();
            Persist();
            RefreshSlots();
            RefreshLibrary();
        }

        private void Unequip(string id)
        {
            // Same order as Equip: change the state, snapshot it to LoadoutData, then refresh
            // tiles, meter and library highlights.
            _state.Loadout.UnequipActive(id);
            PlayClick();
            Persist();
            RefreshSlots();
            RefreshLibrary();
        }

        private void Persist()
        {
            // Copies _state's actives into the member's LoadoutData; skipped on the roster page.
            if (_sheetMember != null) UnitBuilder.SnapshotActives(_state, _sheetMember.Loadout);
        }

        /// <summary>
        /// Press, move and release handlers share the instance drag fields; pointer capture keeps
        /// move and up events coming to this element after the pointer leaves it.
        /// </summary>
        private void MakeDraggable(VisualElement el, string id, bool fromEquipped)
        {
            el.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Left button only, so right-clicks bubble on to the root's back handler.
                if (evt.button != 0) return;
                _dragId = id;
                _dragStart = evt.position;
                _dragging = false;
                el.CapturePointer(evt.pointerId);
            });

            el.RegisterCallback<PointerMoveEvent>(evt =>
            {
                // Ignores moves unless this element was pressed and still holds capture, so
                // passing over other tiles during a drag does nothing there.
                if (_dragId != id || !el.HasPointerCapture(evt.pointerId)) return;
                if (!_dragging)
                {
                    // Under 6 pixels of travel it stays a click: releasing 4 pixels from the press
                    // toggles instead of dropping.
                    if (Vector2.Distance(evt.position, _dragStart) < 6f) return;
                    _dragging = true;
                    ShowGhost(id);
                }
                MoveGhost(evt.position);
                // Equipped tiles never preview, since dropping them back on the zone does nothing.
                bool onEquip = !fromEquipped && OverEquipZone(evt.position);
                PreviewMeter(onEquip ? _state.Spellbook.Get(id) : null);
                _slotRow.style.backgroundColor = onEquip ? new Color(0.88f, 0.62f, 0.22f, 0.15f) : Color.clear;
            });

            el.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (_dragId != id || !el.HasPointerCapture(evt.pointerId)) return;
                // Capture and every drag visual are cleared before acting, since Equip and Unequip
                // rebuild the tiles and this element is discarded.
                el.ReleasePointer(evt.pointerId);
                bool wasDragging = _dragging;
                bool onEquip = OverEquipZone(evt.position);
                HideGhost();
                ClearMeterPreview();
                _slotRow.style.backgroundColor = Color.clear;
                _dragId = null;
                _dragging = false;
                // No drag happened, so the release counts as a click.
                if (!wasDragging) { ToggleEquip(id); return; }
                // Only two drops act: an equipped tile released off the zone, or a library tile
                // released on it. Any other drop just cancels.
                if (fromEquipped && !onEquip) Unequip(id);
                else if (!fromEquipped && onEquip) Equip(id);
            });
        }

        // Drop zone = the abilities row or the meter (it sits above the row now).
        private bool OverEquipZone(Vector2 p)
        {
            // World bounds are compared because pointer positions are in panel coordinates; the
            // meter counts as part of the zone.
            return _slotRow.worldBound.Contains(p) || _memMeter.worldBound.Contains(p);
        }

        private void ShowGhost(string id)
        {
            // Removes any earlier ghost so only one exists, and hides the tooltip under the
            // pointer.
            HideGhost();
            HideTip();
            AbilityData ability = _state.Spellbook.Get(id);
            _dragGhost = Div("slot");
            // Ignoring picks keeps the ghost from catching the pointer events it floats over.
            _dragGhost.pickingMode = PickingMode.Ignore;
            _dragGhost.style.position = Position.Absolute;
            _dragGhost.style.opacity = 0.92f;
            _dragGhost.style.flexDirection = FlexDirection.Row;
            _dragGhost.style.alignItems = Align.Center;
            // An unresolved id gets the grey swatch and a "?" name.
            _dragGhost.Add(IconSwatch(ability, 20f));
            Label l = Lbl(ability != null ? ability.AbilityName : "?", "body");
            l.style.marginLeft = 5;
            l.style.fontSize = 11;
            _dragGhost.Add(l);
            _doc.rootVisualElement.Add(_dragGhost);
        }

        private void MoveGhost(Vector2 p)
        {
            if (_dragGhost == null) return;
            // Offset from the pointer so the ghost doesn't cover the drop point.
            _dragGhost.style.left = p.x + 12f;
            _dragGhost.style.top = p.y + 8f;
        }

        private void HideGhost()
        {
            if (_dragGhost == null) return;
            _dragGhost.RemoveFromHierarchy();
            _dragGhost = null;
        }

        private void AttachTip(VisualElement el, string text)
        {
            // Tooltips are suppressed while a drag is active, and leaving the element always hides
            // the tooltip.
            el.RegisterCallback<PointerEnterEvent>(e => { if (!_dragging) ShowTip(text, e.position); });
            el.RegisterCallback<PointerMoveEvent>(e => { if (!_dragging) PositionTip(e.position); });
            el.RegisterCallback<PointerLeaveEvent>(_ => HideTip());
        }

        private void EnsureTip()
        {
            // The tip is recreated once it is detached: page rebuilds clear the root and leave the
            // old tip without a panel.
            if (_tip != null && _tip.panel != null) return;
            _tip = new VisualElement { pickingMode = PickingMode.Ignore };
            _tip.style.position = Position.Absolute;
            _tip.style.maxWidth = 320;
            _tip.style.paddingLeft = 8; _tip.style.paddingRight = 8;
            _tip.style.paddingTop = 6; _tip.style.paddingBottom = 6;
            _tip.style.backgroundColor = new Color(0.06f, 0.07f, 0.10f, 0.97f);
            _tip.style.borderTopLeftRadius = 4; _tip.style.borderTopRightRadius = 4;
            _tip.style.borderBottomLeftRadius = 4; _tip.style.borderBottomRightRadius = 4;
            Color border = new Color(0.64f, 0.49f, 0.29f, 0.7f); // the game's wood accent
            _tip.style.borderLeftWidth = _tip.style.borderRightWidth =
                _tip.style.borderTopWidth = _tip.style.borderBottomWidth = 1f;
            _tip.style.borderLeftColor = _tip.style.borderRightColor =
                _tip.style.borderTopColor = _tip.style.borderBottomColor = border;
            _tipLabel = new Label("");
            _tipLabel.AddToClassList("body");
            _tipLabel.style.whiteSpace = WhiteSpace.Normal;
            _tipLabel.style.fontSize = 12;
            _tipLabel.style.color = new Color(0.9f, 0.9f, 0.92f);
            _tip.Add(_tipLabel);
            // Starts hidden until ShowTip reveals it.
            _tip.style.display = DisplayStyle.None;
            _doc.rootVisualElement.Add(_tip);
        }

        private void ShowTip(string text, Vector2 pos)
        {
            // Empty text shows nothing and leaves any visible tip as it is.
            if (string.IsNullOrEmpty(text)) return;
            EnsureTip();
            _tipLabel.text = text;
            _tip.style.display = DisplayStyle.Flex;
            // Brought to front so elements added after it don't cover it.
            _tip.BringToFront();
            PositionTip(pos);
        }

        private void PositionTip(Vector2 pos)
        {
            if (_tip == null) return;
            VisualElement root = _doc.rootVisualElement;
            // Resolved sizes come from the last layout pass.
            float rw = root.resolvedStyle.width, rh = root.resolvedStyle.height;
            float tw = _tip.resolvedStyle.width, th = _tip.resolvedStyle.height;
            float x = pos.x + 16f, y = pos.y + 14f;
            // Flips left or up when the tip would cross a 6px margin: with root width 800, pointer
            // x 700 and tip width 200, 716 + 200 exceeds 794, so x becomes 700 - 200 - 12 = 488. A
            // tip not yet laid out has width 0 and is not flipped.
            if (tw > 0f && x + tw > rw - 6f) x = pos.x - tw - 12f;
            if (th > 0f && y + th > rh - 6f) y = pos.y - th - 10f;
            // Never placed closer than 6px to the top or left edge.
            _tip.style.left = Mathf.Max(6f, x);
            _tip.style.top = Mathf.Max(6f, y);
        }

        private void HideTip()
        {
            if (_tip != null) _tip.style.display = DisplayStyle.None;
        }

        // ----- element mastery (per character) -----

        private static IEnumerable<ElementFlags> AllElements()
        {
            // Yields each single-flag element, skipping None and combined values.
            foreach (ElementFlags e in System.Enum.GetValues(typeof(ElementFlags)))
            {
                if (e == ElementFlags.None) continue;
                // A value with one bit set has no bits left after e & (e - 1): 4 & 3 = 0 is kept,
                // while a combined value 3 gives 3 & 2 = 2 and is skipped.
                if ((e & (e - 1)) != 0) continue; // single-bit flags only
                yield return e;
            }
        }

        // ============================================================
        //  ROSTER — party cards
        // ============================================================

        private void Awake()
        {
            // Cached before Start builds the first page.
            _doc = GetComponent<UIDocument>();
        }

        private void Start()
        {
            // The roster is the first page shown.
            ShowRoster();
            // Right-click back anywhere (buttons/cards swallow the click first).
            _doc.rootVisualElement.RegisterCallback<PointerDownEvent>(OnRootRightClick);
        }

        // ----- styling -----

        private void EnsureStyles(VisualElement root)
        {
            UITheme.Apply(root); // palette tokens + app font fallback
            // Added only once, since the same root is rebuilt on every page switch.
            if (_styleSheet != null && !root.styleSheets.Contains(_styleSheet))
                root.styleSheets.Add(_styleSheet);
            root.style.flexGrow = 1f;
            root.style.backgroundColor = new UnityEngine.Color(0.075f, 0.086f, 0.110f, 1f);
        }

        /// <summary>
        /// Copies PartyState's members; without PartyState, new members are built from the fallback
        /// templates on each call.
        /// </summary>
        private List<PartyMember> GetMembers()
        {
            if (PartyState.Instance != null) return PartyState.Instance.Members.ToList();
            List<PartyMember> list = new List<PartyMember>();
            if (_fallbackParty != null)
                foreach (UnitTemplateSO t in _fallbackParty) if (t != null) list.Add(new PartyMember(t));
            return list;
        }

        // ============================================================
        //  ROSTER
        // ============================================================

        private void ShowRoster()
        {
            // A null sheet member marks the roster page, which the right-click handler checks.
            _sheetMember = null;

            VisualElement root = _doc.rootVisualElement;
            // Everything under the root is dropped, including any tooltip or save overlay; both
            // are re-attached when next used.
            root.Clear();
            EnsureStyles(root);
            root.AddToClassList("camp-root");
            root.style.flexDirection = FlexDirection.Column;

            VisualElement header = Row();
            header.style.justifyContent = Justify.SpaceBetween;
            header.style.alignItems = Align.Center;
            header.style.marginBottom = 14;
            header.Add(Lbl("Camp", "camp-title"));
            // Without a SceneLoader instance the button does nothing.
            header.Add(Btn("World Map", () => SceneLoader.Instance?.LoadScene(_backScene, null)));
            root.Add(header);

            _members = GetMembers();
            // Keeps the last hovered member when returning from a sheet; otherwise the first
            // member, or null for an empty party.
            if (_hoverMember == null || !_members.Contains(_hoverMember))
                _hoverMember = _members.FirstOrDefault();

            _rosterDetail = Div();
            PanelBg.Feather(_rosterDetail);
            _rosterDetail.style.marginBottom = 14;
            _rosterDetail.style.minHeight = 150;
            root.Add(_rosterDetail);
            // Filled before the cards exist; hovering a card refills it later.
            RefreshRosterDetail();

            root.Add(Lbl("Units", "section"));

            ScrollView rosterScroll = new ScrollView();
            rosterScroll.style.flexGrow = 1f;
            rosterScroll.style.marginTop = 6;
            // Auto-hide: only while hovering the list (Celeste .autoScroll)
            AutoHideScroller(rosterScroll);
            VisualElement grid = rosterScroll.contentContainer;
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            root.Add(rosterScroll);

            foreach (PartyMember m in _members)
                if (m?.Template != null) grid.Add(RosterCard(m));

            if (_members.Count == 0)
                grid.Add(Lbl("No party — assign a PartyState starting party, or a Fallback Party on CampScreen.", "body"));
        }

        private void RefreshRosterDetail()
        {
            // Left empty when nothing is hovered.
            _rosterDetail.Clear();
            UnitTemplateSO t = _hoverMember?.Template;
            if (t == null) return;

            VisualElement wrap = Row();
            wrap.style.alignItems = Align.Center;
            wrap.Add(Portrait(t.Faction, t.Portrait, 96f, 110f));

            VisualElement info = new VisualElement();
            info.style.flexGrow = 1f;
            info.style.marginLeft = 14;
            info.Add(Lbl(NameOf(t), "name"));
            // The level is taken from UnitBuilder.EffectiveStats rather than the template.
            Label lvl = Lbl($"Lv.{UnitBuilder.EffectiveStats(_hoverMember).level}   {RaceOf(t)} • {JobOf(_hoverMember)}", "sub");
            lvl.style.marginBottom = 8;
            info.Add(lvl);
            info.Add(StatChips(_hoverMember));
            wrap.Add(info);

            // Copied to a local so the button opens the member shown now, not whoever _hoverMember
            // holds when it is clicked.
            PartyMember solo = _hoverMember;
            wrap.Add(Btn("Open Sheet  →", () => OpenSheet(solo)));
            _rosterDetail.Add(wrap);
        }

        private VisualElement RosterCard(PartyMember m)
        {
            UnitTemplateSO t = m.Template;
            VisualElement card = Div("unit-card");
            card.Add(Portrait(t.Faction, t.Portrait, 64f, 64f));
            Label nameLbl = Lbl(NameOf(t), "name");
            nameLbl.style.fontSize = 14;
            nameLbl.style.marginTop = 6;
            card.Add(nameLbl);
            card.Add(Lbl($"Lv.{UnitBuilder.EffectiveStats(m).level}  {JobOf(m)}", "sub"));

            // Hover only refills the top panel; the grid itself isn't rebuilt.
            card.RegisterCallback<PointerEnterEvent>(_ => { _hoverMember = m; RefreshRosterDetail(); });
            card.RegisterCallback<ClickEvent>(_ => OpenSheet(m)); // immediate (no hover gate — mobile)
            return card;
        }

        // ============================================================
        //  SHEET
        // ============================================================

        private void OpenSheet(PartyMember m)
        {
            // A member without a template can't open a sheet.
            if (m?.Template == null) return;
            _sheetMember = m;
            // A new state on each opening, so nothing from the previously viewed member carries
            // over.
            _state = new CharacterState();
            UnitBuilder.PopulateActives(_state, m.Template, m.Loadout, _fallbackAttack); // ← the same path combat uses
            // The movement key is mirrored into the state; passives and gear are read from the
            // member directly.
            _state.Loadout.SetMovement(m.Loadout?.Movement);
            // Learned spells from progression join the spellbook as Learned entries; ids
            // GameContent can't resolve are skipped.
            if (m.Progression != null)
                foreach (string id in m.Progression.LearnedSpells)
                {
                    AbilityData ab = GameContent.Instance != null ? GameContent.Instance.Ability(id) : null;
                    if (ab != null) _state.Spellbook.Learn(ab, AbilitySource.Learned);
                }
            // Every opening starts on the Loadout tab, including switches made by CycleUnit.
            _tab = Tab.Loadout;
            ShowSheet();
        }

        private void ShowSheet()
        {
            // Rebuilds the whole page, so header, banner, tab bar and content all reflect the
            // current member.
            VisualElement root = _doc.rootVisualElement;
            root.Clear();
            EnsureStyles(root);
            root.AddToClassList("camp-root");
            root.style.flexDirection = FlexDirection.Column;

            // Header: page crumb on the left, Save / unit-cycle / Roster on the right.
            VisualElement bar = Row();
            bar.style.justifyContent = Justify.SpaceBetween;
            bar.style.alignItems = Align.Center;
            bar.style.marginBottom = 10;

            VisualElement left = Row();
            left.style.alignItems = Align.Center;
            _crumb = Lbl(Crumb(), "sub");
            _crumb.style.fontSize = 14;
            left.Add(_crumb);
            left.Add(SiphonReadout());
            bar.Add(left);

            VisualElement right = Row();
            right.style.alignItems = Align.Center;
            // Recreated on each sheet build; Feedback and the save gate write here.
            _saveFeedback = Lbl("", "sub");
            _saveFeedback.style.marginRight = 10;
            _saveFeedback.style.color = new Color(0.55f, 0.8f, 0.5f);
            right.Add(_saveFeedback);
            right.Add(Btn("‹ Prev", () => CycleUnit(-1)));
            Button nextBtn = Btn("Next ›", () => CycleUnit(1));
            nextBtn.style.marginLeft = 6;
            right.Add(nextBtn);
            Button backBtn = Btn("Roster", ShowRoster);
            backBtn.style.marginLeft = 16;
            right.Add(backBtn);
            // Save persists the active loadout first, then opens the slot overlay.
            Button saveBtn = Btn("Save", DoSave);
            saveBtn.style.marginLeft = 6;
            right.Add(saveBtn);
            bar.Add(right);
            root.Add(bar);

            // Kept so RefreshBanner can swap it in place after gear changes.
            _banner = BuildBanner();
            root.Add(_banner);
            root.Add(BuildTabBar());

            _tabContent = Div();
            PanelBg.Feather(_tabContent);
            _tabContent.style.flexGrow = 1f;
            _tabContent.style.marginTop = 10;
            root.Add(_tabContent);

            // Fills the content area for the current _tab.
            RenderTab();
        }

        // "Camp › Roster › Unit" — the page chain, so the back gesture (right-click)
        // reads as natural (Celeste camp_navigation.gd).
        private string Crumb()
        {
            // Needs a sheet member, so it is only called while a sheet is open.
            return "Camp  ›  Roster  ›  " + NameOf(_sheetMember.Template);
        }

        // Siphon wallet + a fill button for testing.
        private VisualElement SiphonReadout()
        {
            VisualElement row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginLeft = 18;
            _siphonLabel = Lbl(SiphonText(), "sub");
            row.Add(_siphonLabel);
            // Adds 100 Siphon through PartyState and updates only the label; Learn buttons keep
            // their enabled state until the library repopulates.
            Button fill = Btn("+100", () =>
            {
                PartyState.Instance?.AddSiphon(100);
                RefreshSiphon();
            });
            fill.style.marginLeft = 6;
            row.Add(fill);
            // DEV: reveal every ability in the catalog to the library.
            Button all = Btn("Reveal all (dev)", RevealAllDev);
            all.style.marginLeft = 6;
            row.Add(all);
            return row;
        }

        /// <summary>
        /// Reveals every catalog ability to the party, then re-renders the current tab so the
        /// Learnable list can offer them.
        /// </summary>
        private void RevealAllDev()
        {
            PartyState p = PartyState.Instance;
            GameContent gc = GameContent.Instance;
            if (p == null || gc?.Abilities == null) return;
            foreach (AbilityData a in gc.Abilities)
                if (a != null)
                    p.Reveal(SpellbookLayer.KeyOf(a));
            RenderTab();
        }

        private static string SiphonText()
        {
            // Shows 0 without PartyState.
            return $"◆ Siphon {(PartyState.Instance != null ? PartyState.Instance.Siphon : 0)}";
        }

        private void RefreshSiphon()
        {
            if (_siphonLabel != null) _siphonLabel.text = SiphonText();
        }

        /// <summary>
        /// Marks every movement mode and passive in GameContent as learned by this member, then
        /// re-renders the tab.
        /// </summary>
        private void LearnAllMovementPassivesDev()
        {
            ProgressionData p = _sheetMember?.Progression;
            GameContent gc = GameContent.Instance;
            if (p == null || gc == null) return;
            if (gc.Movements != null)
                foreach (MovementModeSO m in gc.Movements)
                    if (m != null) p.LearnMovement(m.Key);
            if (gc.Passives != null)
                foreach (PassiveSO pa in gc.Passives)
                    if (pa != null) p.LearnPassive(pa.Key);
            RenderTab();
        }

        private void DoSave()
        {
            // Gate on PartyState first and show the error inline.
            if (PartyState.Instance == null)
            {
                if (_saveFeedback != null) _saveFeedback.text = "No PartyState";
                return;
            }
            Persist(); // commit the live loadout before serializing
            ShowSaveMenu();
        }

        // ----- save menu (overlay; status is shown in-menu) -----

        private void ShowSaveMenu()
        {
            VisualElement root = _doc.rootVisualElement;
            // Panel and box are built on the first call only.
            if (_saveMenuPanel == null)
            {
                _saveMenuPanel = new VisualElement();
                _saveMenuPanel.style.position = Position.Absolute;
                // Zero insets stretch the overlay across the whole root.
                _saveMenuPanel.style.left = 0; _saveMenuPanel.style.right = 0;
                _saveMenuPanel.style.top = 0; _saveMenuPanel.style.bottom = 0;
                _saveMenuPanel.style.alignItems = Align.Center;
                _saveMenuPanel.style.justifyContent = Justify.Center;
                _saveMenuPanel.style.backgroundColor = new Color(0.10f, 0.08f, 0.10f, 0.9f);

                _saveMenuBox = new VisualElement();
                _saveMenuBox.AddToClassList("panel");
                _saveMenuBox.style.maxWidth = 640;
                _saveMenuPanel.Add(_saveMenuBox);
            }
            root.Add(_saveMenuPanel); // again after a roster or sheet rebuild cleared the root

            // The box is refilled in Save mode on every opening, with CloseSaveMenu as its close
            // action.
            SaveSlotsView.Build(_saveMenuBox, SaveSlotsView.Mode.Save, null, CloseSaveMenu);
            _saveMenuPanel.style.display = DisplayStyle.Flex;
            _saveMenuOpen = true;
        }

        private void CloseSaveMenu()
        {
            // Hidden rather than removed so the next opening reuses it.
            if (_saveMenuPanel != null) _saveMenuPanel.style.display = DisplayStyle.None;
            _saveMenuOpen = false;
        }

        // Swap between ordered party members without leaving the sheet (the Roster button
        // is the way back). Wraps around at either end and re-opens the sheet on the new unit.
        private void CycleUnit(int dir)
        {
            // Does nothing with no members, or when the sheet member isn't in the list.
            if (_members == null || _members.Count == 0) return;
            int i = _members.IndexOf(_sheetMember);
            if (i < 0) return;
            int n = _members.Count;
            // Adding n before the second modulo keeps the index non-negative: i = 0, dir = -1, n =
            // 3 gives ((-1 % 3) + 3) % 3 = 2, the last member.
            PartyMember next = _members[((i + dir) % n + n) % n];
            // Also moves the roster's hover, so returning to the roster shows this member.
            _hoverMember = next;
            OpenSheet(next); // re-opens the Loadout sheet on the new unit
        }

        /// <summary>Banner: 60px portrait, name, race/job, HP/ST bars, stat table.</summary>
        private VisualElement BuildBanner()
        {
            UnitTemplateSO t = _sheetMember.Template;
            VisualElement bar = Div();
            PanelBg.Feather(bar);

            VisualElement left = Row();
            left.style.alignItems = Align.Center;
            left.Add(Portrait(t.Faction, t.Portrait, 60f, 68f));

            // Level, bars and stat table all read UnitBuilder.EffectiveStats for the sheet member.
            var eff = UnitBuilder.EffectiveStats(_sheetMember);

            VisualElement info = new VisualElement();
            info.style.flexGrow = 1f;
            info.style.marginLeft = 12;

            VisualElement nameRow = Row();
            nameRow.style.alignItems = Align.FlexEnd;
            nameRow.Add(Lbl(NameOf(t), "name"));
            Label lvlLbl = Lbl($"   Lv.{eff.level}", "sub");
            lvlLbl.style.marginBottom = 2;
            nameRow.Add(lvlLbl);
            info.Add(nameRow);

            Label race = Lbl(RaceOf(t) + "  •  " + JobOf(_sheetMember), "sub");
            race.style.marginBottom = 4;
            info.Add(race);

            // Each bar passes the same stat as value and maximum.
            info.Add(Bar("HP", eff.hp, eff.hp, new Color(0.55f, 0.24f, 0.24f)));
            info.Add(Bar("ST", eff.stamina, eff.stamina, new Color(0.27f, 0.42f, 0.55f)));
            left.Add(info);

            VisualElement statTable = StatTable(_sheetMember);
            statTable.style.width = 200;
            left.Add(statTable);

            bar.Add(left);
            return bar;
        }

        private void RefreshBanner()
        {
            // Only a banner that is still attached is swapped; after a root rebuild there is
            // nothing to replace.
            if (_banner?.parent == null) return;
            VisualElement parent = _banner.parent;
            int idx = parent.IndexOf(_banner);
            VisualElement fresh = BuildBanner();
            // Inserted at the old index before the old banner is removed, so it keeps its place
            // above the tab bar.
            parent.Insert(idx, fresh);
            parent.Remove(_banner);
            _banner = fresh;
        }

        // Celeste tab_bar.tscn style: text buttons, the selected one lifted with a
        // gold inset bottom line. Clicking a tab = Celeste focus_selected_tab.
        private VisualElement BuildTabBar()
        {
            _tabBar = Row();
            _tabBar.style.marginTop = 10;
            foreach (Tab t in System.Enum.GetValues(typeof(Tab)))
            {
                // Each button captures its own tab value; a click re-renders the content and
                // restyles the bar.
                Button b = Btn(TabName(t), () => { _tab = t; RenderTab(); RefreshTabBar(); });
                b.style.marginRight = 6; // Celeste tabs press apart, no fake percent gaps
                _tabBar.Add(b);
            }
            // Styled once at build so the starting tab shows as selected.
            RefreshTabBar();
            return _tabBar;
        }

        private void RefreshTabBar()
        {
            if (_tabBar == null) return;
            int i = 0;
            foreach (VisualElement child in _tabBar.Children())
            {
                // Relies on the bar holding exactly one button per tab, in enum order.
                bool sel = i == (int)_tab;
                child.style.backgroundColor = sel
                    ? new Color(0.16f, 0.20f, 0.27f, 0.95f)
                    : new Color(0f, 0f, 0f, 0f);
                child.style.borderBottomWidth = sel ? 2f : 0f;
                child.style.borderBottomColor = new Color(0.64f, 0.49f, 0.29f); // wood accent
                i++;
            }
        }

        private static string TabName(Tab t)
        {
            switch (t)
            {
                case Tab.Equipment: return "Equipment";
                case Tab.Loadout: return "Loadout";
                case Tab.Class: return "Class";
                case Tab.Evolution: return "Evolution";
                // Library is the default branch, matching RenderTab.
                default: return "Ability Library";
            }
        }

        private void RenderTab()
        {
            // Nothing to render before a sheet has been built.
            if (_tabContent == null) return;
            // Clears drag and tooltip leftovers from the outgoing tab's elements.
            HideGhost();
            HideTip();
            _tabContent.Clear();
            _tabContent.style.flexDirection = FlexDirection.Column;
            // The crumb is refreshed because the member may have changed since it was built.
            _crumb.text = Crumb();
            switch (_tab)
            {
                case Tab.Equipment: BuildEquipmentTab(); break;
                case Tab.Loadout: BuildLoadoutTab(); break;
                case Tab.Class: BuildClassTab(); break;
                case Tab.Evolution: BuildEvolutionTab(); break;
                default: BuildLibraryTab(); break;
            }
        }

        // Equipment tab: WORN column per slot ↔ clickable BAG. Input is
        // click-to-equip (drag-ghost manager already exists on the ability tab).
        private void BuildEquipmentTab()
        {
            _tabContent.style.flexDirection = FlexDirection.Column;
            _tabContent.Add(Lbl("Equipment", "section"));

            // Worn slots from the unit's CURRENT set (LoadoutData.Equipment, else
            // template defaults).
            List<(string id, EquipmentItemSO item, EquipmentSlot slot)> worn = EquipEntries(CurrentEquipIds());
            // Lookup by resolved slot; if two entries resolve to the same slot, the later one is
            // shown.
            Dictionary<EquipmentSlot, (string id, EquipmentItemSO item)> bySlot =
                new Dictionary<EquipmentSlot, (string, EquipmentItemSO)>();
            foreach (var w in worn) bySlot[w.slot] = (w.id, w.item);

            VisualElement cols = Row();
            cols.style.flexGrow = 1f;
            cols.style.marginTop = 6;
            _tabContent.Add(cols);

            VisualElement wornColumn = new VisualElement();
            wornColumn.style.width = Length.Percent(46);
            wornColumn.style.marginRight = 16;
            wornColumn.Add(Lbl("Worn", "section"));
            foreach (var rowDef in SlotRows)
            {
                // An empty slot leaves the default tuple, so item and id are null and the row
                // shows as empty.
                bySlot.TryGetValue(rowDef.slot, out var e);
                wornColumn.Add(SlotRowView(rowDef.slot, rowDef.name, e.item, e.id));
            }
            cols.Add(wornColumn);

            VisualElement bag = new VisualElement();
            bag.style.flexGrow = 1f;
            bag.Add(Lbl("Inventory", "section"));
            ScrollView bagScroll = new ScrollView();
            bagScroll.style.flexGrow = 1f;
            bagScroll.style.marginTop = 6;
            AutoHideScroller(bagScroll);
            PartyState p = PartyState.Instance;
            GameContent gc = GameContent.Instance;
            // Inventory entries whose key resolves to an item and whose count is positive, sorted
            // by item name; an empty list without PartyState or GameContent.
            List<(string id, int count, EquipmentItemSO item)> owned = p != null && gc != null
                ? p.Inventory.Select(kv => (id: kv.Key, count: kv.Value, item: gc.Item(kv.Key)))
                    .Where(t => t.item != null && t.count > 0).OrderBy(t => ItemName(t.item)).ToList()
                : new List<(string, int, EquipmentItemSO)>();
            foreach (var o in owned) bagScroll.contentContainer.Add(BagRow(o.item, o.id, o.count));
            if (owned.Count == 0)
                bagScroll.contentContainer.Add(Lbl("Bag is empty — win fights to find gear.", "body"));
            bag.Add(bagScroll);
            cols.Add(bag);
        }

        private VisualElement SlotRowView(EquipmentSlot slot, string label, EquipmentItemSO item, string id)
        {
            VisualElement card = Div("lib-row");
            card.style.alignItems = Align.Center;
            Label sl = Lbl(label, "sub");
            sl.style.width = 80;
            sl.style.flexShrink = 0;
            card.Add(sl);
            // Filled rows get a tooltip and an unequip button; empty rows get only a dimmed label.
            if (item != null)
            {
                card.Add(ItemSwatch(item, 20f));
                Label name = Flow(Lbl(ItemName(item), "body"));
                name.style.fontSize = 14;
                name.style.marginLeft = 8;
                card.Add(name);
                AttachTip(card, ItemTooltip(item));
                Button un = Btn("✕", () => UnequipSlot(slot));
                un.style.marginLeft = 6;
                card.Add(un);
            }
            else
            {
                Label e = Lbl("— empty —", "sub");
                e.style.marginLeft = 8;
                e.style.flexGrow = 1f;
                e.style.opacity = 0.45f;
                card.Add(e);
            }
            return card;
        }

        private VisualElement BagRow(EquipmentItemSO item, string id, int count)
        {
            VisualElement card = Div("lib-row");
            card.Add(ItemSwatch(item, 22f));
            Label name = Flow(Lbl(ItemName(item), "body"));
            name.style.fontSize = 14;
            name.style.marginLeft = 8;
            card.Add(name);
            Label slot = Lbl(SlotLabel(item.Slot), "chip-key");
            slot.style.marginRight = 8;
            card.Add(slot);
            // The count shows only for stacks of two or more.
            if (count > 1)
            {
                Label cnt = Lbl("×" + count, "sub");
                cnt.style.marginRight = 8;
                card.Add(cnt);
            }
            AttachTip(card, ItemTooltip(item));
            // A refusal reason from CanEquip shows in red and disables Equip; EquipFromBag checks
            // again on click.
            bool ok = CanEquip(item, out string why);
            if (!ok)
            {
                Label wLbl = Lbl(why, "sub");
                wLbl.style.marginRight = 8;
                wLbl.style.color = Phalanx.Core.Palette.BrickRed;
                card.Add(wLbl);
            }
            Button equip = Btn("Equip", () => EquipFromBag(id));
            equip.SetEnabled(ok);
            card.Add(equip);
            return card;
        }

        // Effective worn ids (a copy — mutations go through CommitEquip).
        // No chosen set = autofill from the template's equipment (so brand-new
        // characters equip working weapons); a chosen set is an exact mirror.
        private List<string> CurrentEquipIds()
        {
            LoadoutData lo = _sheetMember?.Loadout;
            // A chosen set is copied so the caller can edit it before CommitEquip.
            if (lo != null && lo.EquipmentChosen)
                return new List<string>(lo.Equipment ?? new List<string>());
            List<string> defaults = new List<string>();
            UnitTemplateSO t = _sheetMember?.Template;
            if (t?.Equipment != null)
                foreach (EquipmentItemSO it in t.Equipment)
                    if (it != null) defaults.Add(GameContent.ItemKey(it));
            return defaults;
        }

        // Worn ids → (id, so, resolved slot with accessory split: first accessory
        // takes Accessory1, the second Accessory2).
        private List<(string id, EquipmentItemSO item, EquipmentSlot slot)> EquipEntries(List<string> ids)
        {
            List<(string id, EquipmentItemSO item, EquipmentSlot slot)> list = new List<(string, EquipmentItemSO, EquipmentSlot)>();
            HashSet<EquipmentSlot> taken = new HashSet<EquipmentSlot>();
            GameContent gc = GameContent.Instance;
            // Returns an empty list without GameContent.
            if (ids != null && gc != null)
                foreach (string id in ids)
                {
                    EquipmentItemSO it = gc.Item(id);
                    // Ids GameContent can't resolve are left out.
                    if (it == null) continue;
                    EquipmentSlot s = it.Slot;
                    // A third accessory also resolves to Accessory2, since Accessory1 is already
                    // taken.
                    if (s == EquipmentSlot.Accessory)
                        s = taken.Contains(EquipmentSlot.Accessory1) ? EquipmentSlot.Accessory2 : EquipmentSlot.Accessory1;
                    taken.Add(s);
                    list.Add((id, it, s));
                }
            return list;
        }

        /// <summary>
        /// Setting EquipmentChosen stops CurrentEquipIds from falling back to template defaults for
        /// this member, even when the list is empty.
        /// </summary>
        private void CommitEquip(List<string> ids)
        {
            if (_sheetMember?.Loadout == null) return;
            _sheetMember.Loadout.Equipment = ids;
            _sheetMember.Loadout.EquipmentChosen = true;
        }

        /// <summary>
        /// Moves one copy of an item from the bag onto the member: picks the target slot, returns
        /// displaced items to the bag, then commits the new worn list.
        /// </summary>
        private void EquipFromBag(string id)
        {
            GameContent gc = GameContent.Instance;
            PartyState p = PartyState.Instance;
            if (gc == null || p == null) return;
            EquipmentItemSO item = gc.Item(id);
            if (item == null) return;
            string why;
            if (!CanEquip(item, out why)) { Feedback(why); return; }
            // With no copy in the bag nothing changes.
            if (p.ItemCount(id) <= 0) return;

            List<string> ids = CurrentEquipIds();
            List<(string id, EquipmentItemSO item, EquipmentSlot slot)> cur = EquipEntries(ids);
            EquipmentSlot target = item.Slot;
            // An accessory takes the first free accessory slot, or replaces whatever holds
            // Accessory1 when both are full.
            if (target == EquipmentSlot.Accessory)
                target = !cur.Any(e => e.slot == EquipmentSlot.Accessory1) ? EquipmentSlot.Accessory1
                       : !cur.Any(e => e.slot == EquipmentSlot.Accessory2) ? EquipmentSlot.Accessory2
                       : EquipmentSlot.Accessory1;
            List<string> remove = new List<string>();
            // Besides the target slot's occupant, a two-handed main-hand weapon evicts the
            // off-hand item, and any off-hand item evicts a two-handed main-hand weapon.
            foreach (var e in cur)
                if (e.slot == target
                    || (item.Slot == EquipmentSlot.MainHand && item.Grip == WeaponGrip.TwoHanded && e.slot == EquipmentSlot.OffHand)
                    || (item.Slot == EquipmentSlot.OffHand && e.slot == EquipmentSlot.MainHand && e.item.Grip == WeaponGrip.TwoHanded))
                    remove.Add(e.id);
            // Each displaced item goes back to the bag as one copy.
            foreach (string r in remove)
            {
                ids.Remove(r);
                p.AddItem(r, 1);
            }
            // The new item leaves the bag and joins the list only after the removals, so it never
            // sits in the worn list next to an item it displaces.
            p.RemoveItem(id, 1);
            ids.Add(id);
            CommitEquip(ids);
            PlayClick();
            // Tab and banner are both rebuilt, since gear feeds the effective stats shown in the
            // banner.
            RenderTab();
            RefreshBanner();
        }

        private void UnequipSlot(EquipmentSlot slot)
        {
            List<string> ids = CurrentEquipIds();
            // A default tuple has a null id, meaning the slot is empty.
            var match = EquipEntries(ids).FirstOrDefault(e => e.slot == slot);
            if (match.id == null) return;
            ids.Remove(match.id);
            // The item returns to the bag when PartyState exists.
            PartyState.Instance?.AddItem(match.id, 1);
            CommitEquip(ids);
            PlayClick();
            RenderTab();
            RefreshBanner();
        }

        // ----- equipment card helpers -----

        private bool CanEquip(EquipmentItemSO item, out string why)
        {
            // The only rule checked: a weapon in the off-hand slot needs dual-wield from
            // UnitBuilder. Every other item passes.
            why = null;
            if (item == null) { why = "No item."; return false; }
            if (item.Slot == EquipmentSlot.OffHand && item.IsWeapon && !UnitBuilder.GrantsDualWield(_sheetMember))
            {
                why = "Needs dual-wield"; return false;
            }
            return true;
        }

        private static string ItemName(EquipmentItemSO it)
        {
            if (it == null) return "—";
            return string.IsNullOrEmpty(it.DisplayName) ? it.name : it.DisplayName;
        }

        private VisualElement ItemSwatch(EquipmentItemSO it, float size)
        {
            VisualElement sw = Div("icon");
            sw.style.width = size;
            sw.style.height = size;
            // Grey for no item, amber for weapons, teal for the rest.
            sw.style.backgroundColor = it == null ? Phalanx.Core.Palette.CoolGray
                : it.IsWeapon ? Phalanx.Core.Palette.Amber : Phalanx.Core.Palette.Teal;
            return sw;
        }

        private static string SlotLabel(EquipmentSlot s)
        {
            switch (s)
            {
                case EquipmentSlot.MainHand: return "Main Hand";
                case EquipmentSlot.OffHand: return "Off Hand";
                case EquipmentSlot.Accessory1:
                case EquipmentSlot.Accessory2:
                case EquipmentSlot.Accessory: return "Accessory";
                // Other slots fall back to the enum name.
                default: return s.ToString();
            }
        }

        // Item tooltip: name, slot/grip, then only the non-zero modifiers.
        private string ItemTooltip(EquipmentItemSO it)
        {
            if (it == null) return "";
            List<string> lines = new List<string> { ItemName(it) };
            // Zero modifiers are skipped; positives get a plus sign while negatives keep their own
            // minus, e.g. Armor 3 gives "Armor +3" and Speed -1 gives "Speed -1".
            void Stat(string n, int v) { if (v != 0) lines.Add($"{n} {(v > 0 ? "+" : "")}{v}"); }
            string kind = SlotLabel(it.Slot);
            if (it.IsWeapon) kind += it.Grip == WeaponGrip.TwoHanded ? " · Two-handed" : " · One-handed";
            lines.Add(kind);
            Stat("HP", it.HPModifier);
            Stat("Stamina", it.StaminaModifier);
            Stat("Speed", it.SpeedModifier);
            Stat("Memory", it.MemoryBonus);
            Stat("Armor", it.FlatArmor);
            Stat("Block", it.BlockValue);
            StatBlock sb = it.StatModifiers;
            Stat("STR", sb.Strength); Stat("RES", sb.Resilience); Stat("SPL", sb.Spellpower);
            Stat("WRD", sb.Warding); Stat("RSV", sb.Resolve); Stat("CON", sb.Conditioning);
            Stat("PRC", sb.Precision);
            // Element flags print with the enum's own formatting.
            if (it.DamageTypes != ElementFlags.None) lines.Add("Dmg: " + it.DamageTypes);
            if (it.Resistances != ElementFlags.None) lines.Add("Resist: " + it.Resistances);
            if (it.Weaknesses != ElementFlags.None) lines.Add("Weak: " + it.Weaknesses);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Builds the Loadout tab's containers and stores them in _slotHeader, _memMeter, _slotRow
        /// and _libraryList. RefreshSlots and RefreshLibrary fill them, and the toggle and drag
        /// handlers run those refreshes again after each change.
        /// </summary>
        private void BuildLoadoutTab()
        {
            HideGhost();
            _tabContent.style.flexDirection = FlexDirection.Column;

            _slotHeader = Lbl("Equipped Abilities", "section");
            _tabContent.Add(_slotHeader);

            _memMeter = Row();
            _memMeter.style.marginTop = 4;
            _memMeter.style.marginBottom = 8;
            _tabContent.Add(_memMeter);

            VisualElement cols = Row();
            cols.style.flexGrow = 1f;
            _tabContent.Add(cols);

            VisualElement slotCol = new VisualElement();
            slotCol.style.width = Length.Percent(38);
            slotCol.style.marginRight = 14;

            // Together with the meter, this is the drop target for library drags.
            _slotRow = new VisualElement();
            _slotRow.style.flexDirection = FlexDirection.Row;
            _slotRow.style.flexWrap = Wrap.Wrap;
            _slotRow.style.justifyContent = Justify.SpaceBetween;
            _slotRow.style.alignContent = Align.FlexStart;
            _slotRow.style.alignItems = Align.FlexStart;
            _slotRow.style.flexGrow = 1;
            _slotRow.style.minHeight = 48;
            slotCol.Add(_slotRow);

            cols.Add(slotCol);

            VisualElement libCol = new VisualElement();
            libCol.style.flexGrow = 1f;

            VisualElement libHeaderRow = Row();
            libHeaderRow.style.alignItems = Align.Center;
            libHeaderRow.style.justifyContent = Justify.SpaceBetween;
            libHeaderRow.Add(Lbl("Known Abilities", "section"));
            // Grants every movement mode and passive to this member.
            Button grantAll = Btn("+ Learn movement & passives (dev)", LearnAllMovementPassivesDev);
            libHeaderRow.Add(grantAll);
            libCol.Add(libHeaderRow);

            Label libHint = Lbl("Click to equip · click an equipped tile to remove · drag onto the set · hover for details", "sub");
            libHint.style.marginBottom = 4;
            libCol.Add(libHint);

            // Celeste reorder popup: 2-wide Wrap rows.
            ScrollView libScroll = new ScrollView();
            libScroll.style.flexGrow = 1f;
            libScroll.style.marginTop = 2;
            AutoHideScroller(libScroll);
            // Library rows go into the scroll view's content container as wrapping pairs.
            _libraryList = libScroll.contentContainer;
            _libraryList.style.flexDirection = FlexDirection.Row;
            _libraryList.style.flexWrap = Wrap.Wrap;
            _libraryList.style.justifyContent = Justify.SpaceBetween;
            libCol.Add(libScroll);

            cols.Add(libCol);

            // Slots come first so the meter's free cells exist before any preview.
            RefreshSlots();
            RefreshLibrary();
        }

        // ============================================================
        //  CLASS PROGRESSION TAB (per character class)
        // ============================================================

        private void BuildClassTab()
        {
            // The current class comes from the effective job, not the template's starting job.
            PartyMember m = _sheetMember;
            UnitTemplateSO t = m.Template;
            // Journey level: persisted progression current class wins over template base.
            ProgressionData prog = m.Progression;
            string curClass = GameContent.JobKey(UnitBuilder.EffectiveJob(m));

            // Current class + level
            _tabContent.Add(Lbl("Class", "section"));
            // Shows level 0 when no progress entry exists for the current class.
            Label current = Lbl($"Current: {curClass ?? "—"}   (Lv.{prog.Class(curClass)?.Level ?? 0})", "body");
            current.style.marginBottom = 10;
            _tabContent.Add(current);

            // Element mastery summary
            VisualElement emHeader = Row();
            emHeader.style.alignItems = Align.Center;
            emHeader.style.marginBottom = 4;
            emHeader.Add(Lbl("Element Mastery", "section"));
            Button grantAll = Btn("+25 all (dev)", () =>
            {
                // Adds 25 affinity points to each single element, then re-renders.
                foreach (ElementFlags e in AllElements()) prog.RaiseAffinity(e, 25);
                RenderTab();
            });
            grantAll.style.marginLeft = 8;
            emHeader.Add(grantAll);
            _tabContent.Add(emHeader);

            VisualElement chips = Row();
            chips.style.flexWrap = Wrap.Wrap;
            chips.style.marginBottom = 10;
            bool anyMastery = false;
            foreach (ElementFlags e in AllElements())
            {
                int pts = prog.AffinityPoints(e);
                // Elements with no points get no chip.
                if (pts <= 0) continue;
                anyMastery = true;
                Label chip = Lbl($"{e} {pts}  (tier {prog.AffinityTier(e)})", "chip-key");
                chip.style.marginRight = 6;
                chip.style.marginBottom = 4;
                chips.Add(chip);
            }
            // Placeholder text when no element has points.
            if (!anyMastery) chips.Add(Lbl("No element mastery yet — cast elemental abilities in combat (or grant above).", "body"));
            _tabContent.Add(chips);

            // Available classes (race-gated)
            JobDataSO[] list = t.Race != null ? t.Race.AvailableJobs : null;
            // Jobs come from the template's race, not the effective race.
            if (list == null || list.Length == 0)
            {
                _tabContent.Add(Lbl("No available jobs on this race.", "body"));
                return;
            }

            // Cards go into the ScrollView's contentContainer.
            ScrollView jobScroll = new ScrollView();
            jobScroll.style.flexGrow = 1f;
            AutoHideScroller(jobScroll);
            VisualElement grid = jobScroll.contentContainer;
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            foreach (JobDataSO job in list)
            {
                if (job == null) continue;
                string jid = GameContent.JobKey(job);
                bool selected = jid == curClass;
                // Progress for this class id; the card's level button edits this object.
                ClassProgress cp = prog.Class(jid);

                VisualElement card = Div("unit-card");
                card.style.width = 172;
                if (selected) card.AddToClassList("slot--selected");
                card.Add(Lbl(job.JobName, "name"));
                // The XP goal comes from ProgressionData.XpToNext for the class's level.
                card.Add(Lbl($"Lv.{cp.Level}   XP {cp.Xp}/{ProgressionData.XpToNext(cp.Level)}", "sub"));
                int abilityCount = job.AllAbilities().Count();
                card.Add(Lbl($"{abilityCount} abilities", "sub"));

                VisualElement btnRow = Row();
                btnRow.style.marginTop = 6;
                if (!selected)
                    btnRow.Add(Btn("Switch", () => { prog.CurrentClassId = jid; ShowSheet(); }));
                // The level is capped at ProgressionData.MaxClassLevel.
                Button lvl = Btn("+Lvl", () => { cp.Level = Mathf.Min(ProgressionData.MaxClassLevel, cp.Level + 1); ShowSheet(); });
                lvl.style.marginLeft = 4;
                btnRow.Add(lvl);
                card.Add(btnRow);

                grid.Add(card);
            }
            _tabContent.Add(jobScroll);

            Label hint = Lbl("Switch sets the unit's current class (carries into battle + save). +Lvl is a dev grant — real XP comes from acting in combat. Class levels grow class-flavored base stats once you author GrowthPerLevel on the JobDataSO (all zero today = no stat change yet).", "sub");
            hint.style.marginTop = 8;
            _tabContent.Add(hint);
        }

        // ============================================================
        //  EVOLUTION TAB (evolution chain display)
        // ============================================================

        private void BuildEvolutionTab()
        {
            // The chain starts from the template's race.
            RaceDataSO current = _sheetMember.Template.Race;
            _tabContent.Add(Lbl("Evolution", "section"));
            if (current == null) { _tabContent.Add(Lbl("No race assigned.", "body")); return; }

            VisualElement row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginTop = 8;

            HashSet<RaceDataSO> seen = new HashSet<RaceDataSO>();
            RaceDataSO step = current;
            bool first = true;
            // The seen set stops a loop in EvolvesInto: a chain A → B → A shows A and B, then
            // ends.
            while (step != null && seen.Add(step))
            {
                if (!first) { Label arrow = Lbl("  →  ", "sub"); row.Add(arrow); }
                VisualElement node = Div("card");
                node.style.marginRight = 4;
                if (step == current) node.AddToClassList("slot--selected");
                node.Add(Lbl(step.RaceName, "name"));
                node.Add(Lbl(step == current ? "Current" : "Stage", "sub"));
                row.Add(node);
                step = step.EvolvesInto;
                first = false;
            }
            _tabContent.Add(row);

            // Requirements show only for a race that evolves further; blank text gets a fixed
            // note.
            if (current.EvolvesInto != null)
            {
                _tabContent.Add(SectionSpacer());
                _tabContent.Add(Lbl("Next: " + current.EvolvesInto.RaceName, "name"));
                Label req = Lbl(string.IsNullOrWhiteSpace(current.EvolutionRequirements) ? "Requirements not authored yet." : current.EvolutionRequirements, "body");
                req.style.marginTop = 4;
                _tabContent.Add(req);
                Label note = Lbl("Evolving is a voluntary REPLACE — the prior stage's abilities are lost. (The requirements/consent system isn't built, so this is display-only.)", "sub");
                note.style.marginTop = 8;
                _tabContent.Add(note);
            }
            else
            {
                _tabContent.Add(SectionSpacer());
                _tabContent.Add(Lbl("Final stage — this race does not evolve further.", "body"));
            }
        }

        private void BuildLibraryTab()
        {
            _tabContent.style.flexDirection = FlexDirection.Column;
            _tabContent.Add(Lbl("Ability Library", "section"));

            // The stored search text is put back into the new field.
            TextField filter = new TextField("Search");
            filter.value = _librarySearch;
            filter.style.marginTop = 4;
            filter.style.marginBottom = 8;
            StyleSearchField(filter);
            // Typing repopulates only the two lists; the field itself stays in place.
            filter.RegisterValueChangedCallback(e => { _librarySearch = e.newValue; PopulateLibrary(); });
            _tabContent.Add(filter);

            VisualElement cols = Row();
            cols.style.flexGrow = 1f;
            cols.style.alignItems = Align.Stretch;
            _tabContent.Add(cols);

            // KNOWN — abilities you already have (no spend).
            VisualElement knownCol = new VisualElement();
            knownCol.style.flexGrow = 1f;
            knownCol.style.flexBasis = 0f; // equal column widths (flex:1) — content can't unbalance them
            knownCol.style.marginRight = 12;
            knownCol.Add(Lbl("Known", "section"));
            ScrollView kScroll = new ScrollView();
            kScroll.style.flexGrow = 1f;
            kScroll.style.marginTop = 6;
            AutoHideScroller(kScroll);
            _knownList = kScroll.contentContainer;
            knownCol.Add(kScroll);
            cols.Add(knownCol);

            // LEARN — every discovered entry the unit doesn't have yet; spends Siphon.
            VisualElement learnCol = new VisualElement();
            learnCol.style.flexGrow = 1f;
            learnCol.style.flexBasis = 0f;
            learnCol.Add(Lbl($"Learnable   ({LearnCost} ◆ each)", "section"));
            ScrollView lScroll = new ScrollView();
            lScroll.style.flexGrow = 1f;
            lScroll.style.marginTop = 6;
            AutoHideScroller(lScroll);
            _learnList = lScroll.contentContainer;
            _learnScroll = lScroll;
            learnCol.Add(lScroll);
            cols.Add(learnCol);

            // First fill uses the stored filter.
            PopulateLibrary();
        }

        // Known and learnable rows filtered by the search box. Learnable entries
        // come from the party's revealed catalog; abilities are further limited to
        // the current class's learnable pool when it has one.
        private void PopulateLibrary()
        {
            // Does nothing until the library tab has built both lists.
            if (_knownList == null || _learnList == null) return;
            // Captured before the learn list is rebuilt so RestoreScroll can return to it.
            Vector2 learnScroll = _learnScroll != null ? _learnScroll.scrollOffset : Vector2.zero;
            _knownList.Clear();
            _learnList.Clear();
            // Case-insensitive substring match on the trimmed text; an empty filter matches
            // everything.
            string filter = (_librarySearch ?? "").Trim().ToLowerInvariant();
            bool Match(string n) { return filter.Length == 0 || (n != null && n.ToLowerInvariant().Contains(filter)); }

            // Where each known ability came from (race, class, innate, gear).
            Dictionary<string, string> prov = Provenance(_sheetMember.Template);

            // Every known key is collected, including filtered-out ones, so the Learnable list
            // never offers something already known.
            HashSet<string> knownKeys = new HashSet<string>();
            List<VisualElement> kA = new List<VisualElement>(), kR = new List<VisualElement>();
            foreach (AbilityData a in _state.Spellbook.Abilities)
            {
                if (a == null) continue;
                string key = SpellbookLayer.KeyOf(a);
                knownKeys.Add(key);
                if (!Match(a.AbilityName)) continue;
                string src;
                // Abilities missing from the provenance map are tagged Learned; rows split into
                // actives and reactions by ReactionOnly alone.
                VisualElement row = LibRow(IconSwatch(a, 22f), a.AbilityName,
                    prov.TryGetValue(key, out src) ? src : "Learned", null);
                (a.ReactionOnly ? kR : kA).Add(row);
            }

            // Movements / passives: Known = race/template kit ∪ learned.
            List<VisualElement> kM = MovementLibrary().Where(m => Match(MovementName(m)))
                .Select(m => LibRow(ColorSwatch(MovementSwatch, 22f), MovementName(m), null, null)).ToList();
            List<VisualElement> kP = PassiveLibrary().Where(p => Match(PassiveName(p)))
                .Select(p => LibRow(ColorSwatch(PassiveSwatch, 22f), PassiveName(p), null, null)).ToList();

            AddSection(_knownList, "known", "Active", kA);
            AddSection(_knownList, "known", "Reaction", kR);
            AddSection(_knownList, "known", "Movement", kM);
            AddSection(_knownList, "known", "Passive", kP);
            if (_knownList.childCount == 0)
                _knownList.Add(Lbl(filter.Length > 0 ? "No matches." : "Nothing known yet.", "body"));

            // Keys from the effective job's learnable pool.
            HashSet<string> learnable = new HashSet<string>();
            JobDataSO candJob = UnitBuilder.EffectiveJob(_sheetMember);
            if (candJob != null)
                foreach (AbilityData a in candJob.LearnablePool())
                    if (a != null) learnable.Add(SpellbookLayer.KeyOf(a));
            // An empty pool lifts the class restriction, so every revealed ability qualifies.
            bool enforceLearnable = learnable.Count > 0;

            GameContent gc = GameContent.Instance;
            PartyState party = PartyState.Instance;
            List<VisualElement> lA = new List<VisualElement>(), lR = new List<VisualElement>();
            List<VisualElement> lM = new List<VisualElement>(), lP = new List<VisualElement>();
            if (party != null && gc != null)
                foreach (string key in party.RevealedCatalog)
                {
                    // Blank keys are skipped.
                    if (string.IsNullOrEmpty(key)) continue;
                    // Kind from the definition type — no key prefixes (keys are full names).
                    AbilityData a = gc.Ability(key);
                    // Lookup order decides the kind: a key that resolves to an ability is treated
                    // as one and never tested as movement or passive.
                    if (a != null)
                    {
                        // Skips known abilities, abilities outside a non-empty class pool, and
                        // search misses.
                        if (knownKeys.Contains(key) || (enforceLearnable && !learnable.Contains(key))
                            || !Match(a.AbilityName)) continue;
                        VisualElement row = LibRow(IconSwatch(a, 22f), a.AbilityName, null, () => TryLearn(a));
                        (a.ReactionOnly ? lR : lA).Add(row);
                        continue;
                    }
                    // Movement modes need only be unknown and match the search; the class pool
                    // doesn't apply to them or to passives.
                    MovementModeSO m = gc.Movement(key);
                    if (m != null)
                    {
                        if (KnowsMovement(key) || !Match(MovementName(m))) continue;
                        lM.Add(LibRow(ColorSwatch(MovementSwatch, 22f), MovementName(m), null, () => TryLearnMovement(m)));
                        continue;
                    }
                    PassiveSO p = gc.Passive(key);
                    if (p != null && !KnowsPassive(key) && Match(PassiveName(p)))
                        lP.Add(LibRow(ColorSwatch(PassiveSwatch, 22f), PassiveName(p), null, () => TryLearnPassive(p)));
                }
            AddSection(_learnList, "learn", "Active", lA);
            AddSection(_learnList, "learn", "Reaction", lR);
            AddSection(_learnList, "learn", "Movement", lM);
            AddSection(_learnList, "learn", "Passive", lP);
            // The empty note picks one of three messages: no matches, nothing revealed, or
            // everything revealed already known.
            if (_learnList.childCount == 0)
                _learnList.Add(Lbl(filter.Length > 0 ? "No matches."
                    : (party == null || party.RevealedCatalog.Count == 0)
                        ? "Nothing discovered yet — Siphon downed enemies in combat to reveal what you can learn."
                        : "Nothing new to learn from what you've discovered — Siphon more foes.", "body"));

            // Restores the learn list's scroll once the new rows lay out.
            RestoreScroll(_learnScroll, learnScroll);
        }

        // Collapsible grouped-list section (Celeste reorderPopup group header).
        // Open/closed per group persists across populates (_sectionOpen); open by default.
        private void AddSection(VisualElement parent, string col, string title, List<VisualElement> rows)
        {
            // An empty section adds nothing, not even a header.
            if (rows.Count == 0) return;
            string key = col + ":" + title;
            // A missing entry means open; a stored false keeps the section closed across
            // repopulates.
            bool open = !_sectionOpen.TryGetValue(key, out bool stored) || stored;
            Label header = Lbl($"{(open ? "▾" : "▸")}  {title}  ({rows.Count})", "sub");
            header.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.style.color = new Color(0.64f, 0.49f, 0.29f);
            header.style.marginTop = 8;
            header.style.marginBottom = 2;
            VisualElement content = new VisualElement();
            content.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (VisualElement r in rows) content.Add(r);
            header.RegisterCallback<ClickEvent>(_ =>
            {
                // Flips by reading the current display and stores the new state under the
                // column-qualified key, so known and learn sections fold independently.
                bool now = content.style.display == DisplayStyle.None;
                content.style.display = now ? DisplayStyle.Flex : DisplayStyle.None;
                header.text = $"{(now ? "▾" : "▸")}  {title}  ({rows.Count})";
                _sectionOpen[key] = now;
            });
            parent.Add(header);
            parent.Add(content);
        }

        // The learn list rebuilds on every populate — restore the scroll position
        // once the new content has laid out (one-shot).
        private static void RestoreScroll(ScrollView sv, Vector2 offset)
        {
            // Nothing to restore when the list was at the top.
            if (sv == null || offset.y <= 0f) return;
            // Declared first so the handler can unregister itself after the first geometry change.
            EventCallback<GeometryChangedEvent> onGeometry = null;
            onGeometry = _ =>
            {
                sv.scrollOffset = offset;
                sv.contentContainer.UnregisterCallback(onGeometry);
            };
            sv.contentContainer.RegisterCallback(onGeometry);
        }

        // Celeste search chrome: navy fill, 1px gold-tan outline, tan placeholder.
        private static void StyleSearchField(TextField f)
        {
            Color ink = new Color(0.95f, 0.90f, 0.78f);
            f.style.color = ink; // field text = same light ink as the rest of the UI
            f.AddToClassList("search-field");
            Label lbl = f.labelElement;
            if (lbl != null)
            {
                lbl.style.color = new Color(0.70f, 0.56f, 0.36f);
                lbl.style.fontSize = 13;
                lbl.style.minWidth = 52;
                lbl.style.unityFontStyleAndWeight = FontStyle.Bold;
            }
            // The inner text input is found by its UI Toolkit name; its styling is skipped if none
            // is found.
            VisualElement input = f.Q("unity-text-input");
            if (input != null)
            {
                input.style.backgroundColor = new Color(0.13f, 0.11f, 0.13f, 0.95f);
                input.style.color = ink;
                foreach (TextElement te in input.Query<TextElement>().ToList())
                    te.style.color = ink; // text + placeholder
                input.style.paddingLeft = 7;
                input.style.paddingRight = 7;
                input.style.paddingTop = 3;
                input.style.paddingBottom = 3;
                Round(input, 4);
                Color outline = new Color(0.40f, 0.34f, 0.24f);
                input.style.borderLeftWidth = input.style.borderRightWidth =
                    input.style.borderTopWidth = input.style.borderBottomWidth = 1f;
                input.style.borderLeftColor = input.style.borderRightColor =
                    input.style.borderTopColor = input.style.borderBottomColor = outline;
            }
        }

        /// <summary>
        /// Siphon is spent first, and a failed spend leaves the unit unchanged. The key goes into
        /// progression, and the ability into the working spellbook so the Known list updates at
        /// once.
        /// </summary>
        private void TryLearn(AbilityData ab)
        {
            if (ab == null) return;
            PartyState p = PartyState.Instance;
            if (p == null || !p.SpendSiphon(LearnCost)) return;
            PlayClick();
            _sheetMember.Progression.Learn(SpellbookLayer.KeyOf(ab));
            _state.Spellbook.Learn(ab, AbilitySource.Learned); // source: Learned
            RefreshSiphon();
            // Repopulating also re-checks each Learn button against the new Siphon total.
            PopulateLibrary();
        }

        /// <summary>
        /// Only progression changes; MovementLibrary reads it, so the Known list picks the mode up
        /// on repopulate.
        /// </summary>
        private void TryLearnMovement(MovementModeSO m)
        {
            if (m == null) return;
            PartyState p = PartyState.Instance;
            if (p == null || !p.SpendSiphon(LearnCost)) return;
            PlayClick();
            // Persists on the save via the unit's progression.
            _sheetMember.Progression.LearnMovement(m.Key);
            RefreshSiphon();
            PopulateLibrary();
        }

        private void TryLearnPassive(PassiveSO p)
        {
            if (p == null) return;
            PartyState ps = PartyState.Instance;
            if (ps == null || !ps.SpendSiphon(LearnCost)) return;
            PlayClick();
            _sheetMember.Progression.LearnPassive(p.Key);
            RefreshSiphon();
            PopulateLibrary();
        }

        /// <summary>
        /// Known means the effective race's own mode or a learned key.
        /// </summary>
        private bool KnowsMovement(string key)
        {
            RaceDataSO race = UnitBuilder.EffectiveRace(_sheetMember);
            if (race != null && race.Movement != null && race.Movement.Key == key) return true;
            return _sheetMember?.Progression != null && _sheetMember.Progression.HasLearnedMovement(key);
        }

        /// <summary>
        /// Known means a template passive or a learned key.
        /// </summary>
        private bool KnowsPassive(string key)
        {
            UnitTemplateSO t = _sheetMember?.Template;
            if (t != null && t.Passives != null)
                foreach (PassiveSO p in t.Passives)
                    if (p != null && p.Key == key) return true;
            return _sheetMember?.Progression != null && _sheetMember.Progression.HasLearnedPassive(key);
        }

        /// <summary>Library row: 22 swatch + name + source tag + (Learn).</summary>
        private VisualElement LibRow(VisualElement swatch, string name, string rightTag, System.Action onLearn)
        {
            VisualElement row = Div("lib-row");
            row.Add(swatch);
            Label nl = Flow(Lbl(name, "body"));
            nl.style.fontSize = 14;
            nl.style.marginLeft = 8;
            row.Add(nl);
            // The tag shows only when given; movement and passive rows pass none.
            if (!string.IsNullOrEmpty(rightTag))
            {
                Label r = Lbl(rightTag, "chip-key");
                r.style.marginRight = 8;
                row.Add(r);
            }
            if (onLearn != null)
            {
                PartyState party = PartyState.Instance;
                Button b = Btn("Learn", onLearn);
                // Enabled from the Siphon total at build time; the learn methods still check
                // through SpendSiphon.
                b.SetEnabled(party != null && party.Siphon >= LearnCost);
                row.Add(b);
            }
            return row;
        }

        private static VisualElement ColorSwatch(Color c, float size)
        {
            VisualElement sw = Div("icon");
            sw.style.width = size;
            sw.style.height = size;
            sw.style.backgroundColor = c;
            return sw;
        }

        // Gold for memory pips and stamina tags.
        private static readonly Color TagGold = new Color(0.9f, 0.76f, 0.45f);

        // Ability key → where it came from (Race / Class / Innate / Gear); first source wins.
        private static System.Collections.Generic.Dictionary<string, string> Provenance(UnitTemplateSO t)
        {
            // Sources are tagged in a fixed order of race, starting job, innate abilities, then
            // gear, and the first tag wins, so an ability granted by both race and gear reads
            // Race.
            System.Collections.Generic.Dictionary<string, string> map = new System.Collections.Generic.Dictionary<string, string>();
            void Tag(System.Collections.Generic.IEnumerable<AbilityData> abs, string src)
            {
                if (abs == null) return;
                foreach (AbilityData a in abs)
                {
                    if (a == null) continue;
                    string k = SpellbookLayer.KeyOf(a);
                    if (!map.ContainsKey(k)) map[k] = src;
                }
            }
            if (t.Race != null) Tag(t.Race.RaceAbilities, "Race");
            // The template's starting job is used, not the member's current job.
            if (t.StartingJob != null) Tag(t.StartingJob.AllAbilities(), "Class");
            Tag(t.Abilities, "Innate");
            if (t.Equipment != null)
                foreach (EquipmentItemSO it in t.Equipment)
                    if (it != null) Tag(it.GrantedAbilities, "Gear");
            return map;
        }

        private static string NameOf(UnitTemplateSO t)
        {
            // Falls back to "Unit" when no name is authored.
            return !string.IsNullOrEmpty(t.UnitName) ? t.UnitName : "Unit";
        }

        private static string RaceOf(UnitTemplateSO t)
        {
            return t.Race != null ? t.Race.RaceName : "—";
        }

        private static string JobOf(PartyMember m)
        {
            JobDataSO job = UnitBuilder.EffectiveJob(m);
            // Falls back to "Wanderer" when UnitBuilder gives no job.
            return job != null ? job.JobName : "Wanderer";
        }

        private string NameFor(string id)
        {
            AbilityData a = _state.Spellbook.Get(id);
            return a != null ? a.AbilityName : id;
        }

        private static VisualElement SectionSpacer()
        {
            return new VisualElement { style = { height = 14 } };
        }

        // ----- runtime UI helpers (no UXML) -----

        private VisualElement StatTable(PartyMember m)
        {
            // Eight values across two columns of four.
            var eff = UnitBuilder.EffectiveStats(m);
            StatBlock s = eff.stats;
            (string key, int value)[] s1 =
            {
                ("STR", s.Strength), ("RES", s.Resilience), ("SPL", s.Spellpower), ("WRD", s.Warding),
                ("RSV", s.Resolve), ("CON", s.Conditioning), ("PRC", s.Precision), ("SPD", eff.speed)
            };
            VisualElement wrap = Row();
            VisualElement left = new VisualElement();
            left.style.flexGrow = 1f;
            left.style.marginRight = 12;
            VisualElement right = new VisualElement();
            right.style.flexGrow = 1f;
            // The first four go in the left column, the rest in the right.
            for (int i = 0; i < s1.Length; i++)
                (i < 4 ? left : right).Add(StatCell(s1[i].key, s1[i].value));
            wrap.Add(left); wrap.Add(right);
            return wrap;
        }

        // One stat cell: key left, value bold right (sheet kv-grid look).
        private static VisualElement StatCell(string key, int value)
        {
            VisualElement r = Row();
            r.style.justifyContent = Justify.SpaceBetween;
            Label k = Lbl(key, "sub");
            k.style.fontSize = 11;
            k.style.opacity = 0.7f;
            Label v = Lbl(value.ToString(), "sub");
            v.style.fontSize = 11;
            v.style.unityFontStyleAndWeight = FontStyle.Bold;
            r.Add(k);
            r.Add(v);
            return r;
        }

        // Stat row: cell chips sit side-by-side and wrap long overflowing chips within
        // the width cap (the CSS .chip rule can't reliably do this from a separate sheet).
        private VisualElement StatChips(PartyMember m)
        {
            // Ten chips in one wrapping row: HP, stamina, seven stats, then speed.
            var eff = UnitBuilder.EffectiveStats(m);
            StatBlock s = eff.stats;
            VisualElement r = Row();
            r.style.flexWrap = Wrap.Wrap;
            r.Add(Chip("HP", eff.hp));
            r.Add(Chip("ST", eff.stamina));
            r.Add(Chip("STR", s.Strength));
            r.Add(Chip("RES", s.Resilience));
            r.Add(Chip("SPL", s.Spellpower));
            r.Add(Chip("WRD", s.Warding));
            r.Add(Chip("RSV", s.Resolve));
            r.Add(Chip("CON", s.Conditioning));
            r.Add(Chip("PRC", s.Precision));
            r.Add(Chip("SPD", eff.speed));
            return r;
        }

        // HP / ST resource bar: "HP  [rail]  25/58" (Celeste unitDesc fill).
        private static VisualElement Bar(string label, int value, int max, Color fill)
        {
            VisualElement row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginTop = 2;
            Label lbl = Lbl(label, "chip-key");
            lbl.style.width = 26;
            row.Add(lbl);

            VisualElement track = new VisualElement();
            track.style.width = 150;
            track.style.height = 10;
            track.style.backgroundColor = new Color(0f, 0f, 0f, 0.4f); // inset rail
            track.style.borderTopLeftRadius = 3;
            track.style.borderTopRightRadius = 3;
            track.style.borderBottomLeftRadius = 3;
            track.style.borderBottomRightRadius = 3;

            VisualElement fillEl = new VisualElement();
            fillEl.style.height = 10;
            // The fill is value over max as a clamped percent: 25 of 58 fills about 43%; a max of
            // 0 draws no fill.
            fillEl.style.width = Length.Percent(max > 0 ? Mathf.Clamp01((float)value / max) * 100f : 0f);
            fillEl.style.backgroundColor = fill;
            fillEl.style.borderTopLeftRadius = 3;
            fillEl.style.borderTopRightRadius = 3;
            fillEl.style.borderBottomLeftRadius = 3;
            fillEl.style.borderBottomRightRadius = 3;
            track.Add(fillEl);

            row.Add(track);
            Label val = Lbl($"  {value}/{max}", "chip-val");
            val.style.marginLeft = 6;
            row.Add(val);
            return row;
        }

        private static VisualElement Row()
        {
            return new VisualElement { style = { flexDirection = FlexDirection.Row } };
        }

        /// <summary>Celeste auto-hide scroller rig (slot.tscn .autoScroll): horizontal
        /// scroller never, vertical one overlaid right edge, hidden until the pointer
        /// is over the list.</summary>
        private static void AutoHideScroller(ScrollView sv)
        {
            // Only a vertical scroller, absolutely positioned so it overlays the content instead
            // of narrowing it; the shown class is added while the pointer is over the list.
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.verticalScrollerVisibility = ScrollerVisibility.Auto;
            Scroller s = sv.verticalScroller;
            s.style.position = Position.Absolute;
            s.style.right = 0;
            s.style.top = 0;
            s.style.bottom = 0;
            s.AddToClassList("auto-scroller");
            sv.RegisterCallback<PointerEnterEvent>(_ => s.AddToClassList("auto-scroller--shown"));
            sv.RegisterCallback<PointerLeaveEvent>(_ => s.RemoveFromClassList("auto-scroller--shown"));
        }

        /// <summary>
        /// Adds each given class; with no arguments it returns a bare element.
        /// </summary>
        private static VisualElement Div(params string[] classes)
        {
            VisualElement el = new VisualElement();
            foreach (string c in classes) el.AddToClassList(c);
            return el;
        }

        private static Label Lbl(string text, string cls)
        {
            Label label = new Label(text);
            label.AddToClassList(cls);
            return label;
        }

        private static VisualElement Portrait(Faction f, Sprite sprite, float w, float h)
        {
            VisualElement el = Div("portrait");
            // A non-positive size leaves that dimension to the stylesheet.
            if (w > 0f) el.style.width = w;
            if (h > 0f) el.style.height = h;
            el.style.backgroundColor = FactionColor(f);
            // A sprite is drawn over the faction colour.
            if (sprite != null) el.style.backgroundImage = new StyleBackground(sprite);
            return el;
        }

        private static VisualElement Chip(string label, int value)
        {
            VisualElement chip = Div("chip");
            chip.Add(Lbl(label, "chip-key"));
            chip.Add(Lbl(value.ToString(), "chip-val"));
            return chip;
        }

        private VisualElement IconSwatch(AbilityData a, float size)
        {
            VisualElement sw = Div("icon");
            sw.style.width = size;
            sw.style.height = size;
            sw.style.backgroundColor = IconColor(a);
            return sw;
        }

        private static Button Btn(string text, System.Action onClick, string extra = null)
        {
            Button b = new Button(onClick) { text = text };
            b.AddToClassList("btn");
            if (extra != null) b.AddToClassList(extra);
            return b;
        }

        private static void Round(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        // Pin a label to fill its cell and let it shrink (flex 1 1 0, min-width 0),
        // wrapping normally.
        private static Label Flow(Label l)
        {
            l.style.flexGrow = 1;
            l.style.flexShrink = 1;
            l.style.flexBasis = 0;
            l.style.minWidth = 0;
            l.style.whiteSpace = WhiteSpace.Normal;
            return l;
        }

        private static Color IconColor(AbilityData a)
        {
            if (a == null) return Palette.CoolGray;
            // A HealPart takes precedence over category: any ability with one is olive.
            return a.HealPart != null ? Palette.Olive : (a.Category == AbilityCategory.Mental ? Palette.Teal : Palette.Amber);
        }

        private static Color FactionColor(Faction f)
        {
            // Player blue, enemy red, any other faction grey.
            return f == Faction.Player ? Palette.Blue : f == Faction.Enemy ? Palette.BrickRed : Palette.CoolGray;
        }
    }
}
