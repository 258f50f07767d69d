/*
 * Turns player-turn phase events into a visible command menu, and turns button clicks back into
 * events on EventBus. Awake caches the named elements of the UI document, wires the fixed buttons,
 * builds the Unit/Tile lock overlay in code and hides the panel. Each PlayerTurnPhaseChangedEvent
 * overwrites the cached phase, unit, ability and charge, and Refresh then shows at most one
 * submenu for that phase, rebuilding the root categories or the ability list from the active
 * unit's equipped actives. The chosen category lives only in this component: it is set by a
 * category click and read when the following AbilityMenu phase arrives.
 */
using System;
using System.Collections.Generic;
using Phalanx.Combat;
using Phalanx.Core;
using Phalanx.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// Combat command menu. The root picker offers one button per ability
    /// source (race, class, learned); choosing one opens that source's ability
    /// list. The back buttons publish a menu-back request.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class CombatHUD : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and read by OnEnable, OnDisable and BuildLockMenu, so Awake must run before
        /// the others.
        /// </summary>
        private UIDocument _doc;
        private VisualElement _panel;
        private VisualElement _menuRoot, _menuMove, _menuAbility, _menuTarget, _menuFacing, _menuLock;
        private Label _lockLabel;
        private Label _chargeInfo, _targetLabel;
        private VisualElement _rootCategories, _abilityList;
        private Label _abilityTitle;

        /// <summary>
        /// Set by a category button just before it publishes PlayerActRequestedEvent;
        /// RebuildAbilityMenu reads it to decide which group to list.
        /// </summary>
        private AbilitySource? _category;   // null = ROOT picker

        /// <summary>
        /// These four fields are a snapshot of the last phase event, and Refresh reads only them.
        /// </summary>
        private PlayerTurnPhase _phase;
        private Unit _activeUnit;
        private AbilityData _selectedAbility;
        private ChargingState _charge;

        private void Awake()
        {
            _doc = GetComponent<UIDocument>();
            var root = _doc.rootVisualElement;
            _panel = root.Q("panel");
            // Background is drawn from the current layout, so it follows the
            // panel's size.
            _panel.generateVisualContent += ctx => PanelBg.DrawFeathered(
                ctx, _panel.layout.width, _panel.layout.height, PanelBg.CombatNavy);
            _chargeInfo = root.Q<Label>("charge-info");
            _targetLabel = root.Q<Label>("target-label");
            _menuRoot = root.Q("menu-root");
            _menuMove = root.Q("menu-move");
            _menuAbility = root.Q("menu-ability");
            _menuTarget = root.Q("menu-target");
            _menuFacing = root.Q("menu-facing");
            _abilityList = root.Q("ability-list");
            _abilityTitle = root.Q<Label>("ability-title");
            _rootCategories = root.Q("root-categories");

            // Buttons only publish events and change nothing locally; menus change only when a
            // phase change event comes back.
            root.Q<Button>("btn-move").clicked += () => EventBus.Publish(new PlayerMoveRequestedEvent());
            root.Q<Button>("btn-end-turn").clicked += () => EventBus.Publish(new PlayerEndTurnRequestedEvent());
            // Cancel-move and both back buttons publish the same back event, so the receiver
            // decides where "back" leads.
            root.Q<Button>("btn-cancel-move").clicked += () => EventBus.Publish(new PlayerMenuBackEvent());
            root.Q<Button>("btn-back-ability").clicked += () => EventBus.Publish(new PlayerMenuBackEvent());
            root.Q<Button>("btn-back-target").clicked += () => EventBus.Publish(new PlayerMenuBackEvent());
            root.Q<Button>("btn-face-north").clicked += () => EventBus.Publish(new PlayerFacingChosenEvent(Facing.North));
            root.Q<Button>("btn-face-east").clicked += () => EventBus.Publish(new PlayerFacingChosenEvent(Facing.East));
            root.Q<Button>("btn-face-south").clicked += () => EventBus.Publish(new PlayerFacingChosenEvent(Facing.South));
            root.Q<Button>("btn-face-west").clicked += () => EventBus.Publish(new PlayerFacingChosenEvent(Facing.West));

            // Self-built: Unit / Tile sub-choice over the battlefield.
            BuildLockMenu();

            // Ignore-picking on the layout frame keeps the battlefield
            // clickable; interactive children stay pickable.
            SetPickingIgnore(_panel);
            // SetPickingIgnore also marked these buttons Ignore, so this restores them; buttons
            // created later keep the default Position mode and stay clickable without this step.
            _panel.Query<Button>().ForEach(b => b.pickingMode = PickingMode.Position);

            // Hidden until the first phase change arrives.
            _panel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Recurses through the whole subtree, so every descendant of the element becomes
        /// non-pickable.
        /// </summary>
        private static void SetPickingIgnore(VisualElement e)
        {
            e.pickingMode = PickingMode.Ignore;
            foreach (var child in e.Children()) SetPickingIgnore(child);
        }

        private void OnEnable()
        {
            // Subscribing here rather than in Awake means a disabled HUD stops reacting, paired
            // with the unsubscribe in OnDisable.
            UIPointerGuard.Register(_doc);
            EventBus.Subscribe<PlayerTurnPhaseChangedEvent>(OnPhaseChanged);
        }

        private void OnDisable()
        {
            UIPointerGuard.Unregister(_doc);
            EventBus.Unsubscribe<PlayerTurnPhaseChangedEvent>(OnPhaseChanged);
        }

        private void OnPhaseChanged(PlayerTurnPhaseChangedEvent evt)
        {
            // All four fields are replaced on every event, so a null ability or charge in the
            // event clears the earlier one.
            _phase = evt.Phase;
            _activeUnit = evt.ActiveUnit;
            _selectedAbility = evt.SelectedAbility;
            _charge = evt.Charge;
            // Back at the root (or out of the turn): forget the chosen category.
            if (evt.Phase == PlayerTurnPhase.RootMenu || evt.Phase == PlayerTurnPhase.Idle)
                _category = null;
            Refresh();
        }

        // ---------- UI ----------
        private void Refresh()
        {
            // Lock-of-what screen: self-built, shows during TargetLockSelect.
            bool lockMenu = _phase == PlayerTurnPhase.TargetLockSelect;
            // The lock overlay is toggled before the panel check because it is shown exactly when
            // the panel is hidden.
            _menuLock.EnableInClassList("hidden", !lockMenu);
            if (lockMenu)
            {
                _lockLabel.text = _selectedAbility?.AbilityName ?? "Target";
                // Each refresh in this phase disables the overlay and re-enables it 150 ms later
                // through the element's scheduler.
                _menuLock.SetEnabled(false);
                _menuLock.schedule.Execute(() => _menuLock.SetEnabled(true))
                    .StartingIn(150); // Enter-press bleed guard
            }

            // The panel is hidden without an active unit and in the four listed phases;
            // TargetLockSelect uses the overlay instead.
            bool show = _activeUnit != null
                     && _phase != PlayerTurnPhase.Idle
                     && _phase != PlayerTurnPhase.TargetLockSelect
                     && _phase != PlayerTurnPhase.AttackPreview
                     && _phase != PlayerTurnPhase.ActionResolving;

            _panel.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            // Returning early leaves submenus and charge text untouched; the next visible refresh
            // resets them.
            if (!show) return;

            if (_charge != null)
            {
                // For example, ability "Fire" with 2 ticks left shows "[Charging: Fire — 2 tick(s)
                // left]".
                _chargeInfo.text = $"[Charging: {_charge.Ability.AbilityName} — {_charge.RemainingTicks} tick(s) left]";
                _chargeInfo.RemoveFromClassList("hidden");
            }
            else
            {
                _chargeInfo.AddToClassList("hidden");
            }

            // Hide everything, then reveal one; a visible phase not in the switch leaves the panel
            // open with no submenu.
            HideAllMenus();
            switch (_phase)
            {
                case PlayerTurnPhase.RootMenu:
                    RebuildRootCategories();
                    _menuRoot.RemoveFromClassList("hidden");
                    break;
                case PlayerTurnPhase.MoveSelect:
                    _menuMove.RemoveFromClassList("hidden");
                    break;
                case PlayerTurnPhase.AbilityMenu:
                    RebuildAbilityMenu();
                    _menuAbility.RemoveFromClassList("hidden");
                    break;
                case PlayerTurnPhase.TargetSelect:
                    _targetLabel.text = $"Target: {_selectedAbility?.AbilityName}   [Esc: back]";
                    _menuTarget.RemoveFromClassList("hidden");
                    break;
                case PlayerTurnPhase.FacingSelect:
                    _menuFacing.RemoveFromClassList("hidden");
                    break;
            }
        }

        /// <summary>
        /// Does not touch _menuLock, which Refresh handles separately.
        /// </summary>
        private void HideAllMenus()
        {
            _menuRoot.AddToClassList("hidden");
            _menuMove.AddToClassList("hidden");
            _menuAbility.AddToClassList("hidden");
            _menuTarget.AddToClassList("hidden");
            _menuFacing.AddToClassList("hidden");
        }

        // Built in code with inline style.* rather than from the UXML document.
        private void BuildLockMenu()
        {
            // Absolute position with zero insets stretches the overlay over the whole document
            // root, and the box is centred inside it.
            _menuLock = new VisualElement();
            _menuLock.AddToClassList("hidden");
            _menuLock.style.position = Position.Absolute;
            _menuLock.style.left = _menuLock.style.right = 0;
            _menuLock.style.top = _menuLock.style.bottom = 0;
            _menuLock.style.alignItems = Align.Center;
            _menuLock.style.justifyContent = Justify.Center;
            // The full-screen layer ignores the pointer; the box and its buttons keep default
            // picking, so only they catch clicks.
            _menuLock.pickingMode = PickingMode.Ignore;

            var box = new VisualElement();
            box.AddToClassList("combat-panel");
            box.style.paddingTop = box.style.paddingBottom = 14;
            box.style.paddingLeft = box.style.paddingRight = 18;
            box.style.alignItems = Align.Center;
            box.generateVisualContent += mgc => PanelBg.DrawFeathered(
                mgc, box.layout.width, box.layout.height, PanelBg.CombatNavy);

            _lockLabel = new Label();
            _lockLabel.style.color = Palette.Tan;
            _lockLabel.style.fontSize = 12;
            _lockLabel.style.marginBottom = 6;
            _lockLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            box.Add(_lockLabel);
            // Unit publishes true and Tile publishes false.
            box.Add(MakeLockButton("Unit", () => EventBus.Publish(
                new PlayerTargetLockChosenEvent(true))));
            box.Add(MakeLockButton("Tile", () => EventBus.Publish(
                new PlayerTargetLockChosenEvent(false))));

            _menuLock.Add(box);
            // Added to the document root, not to _panel, so it stays visible while the panel is
            // set to display None.
            _doc.rootVisualElement.Add(_menuLock);
        }

        private static Button MakeLockButton(string text, Action onClick)
        {
            // The Button(Action) constructor registers onClick as the click handler.
            var b = new Button(onClick) { text = text };
            b.style.minWidth = 92;
            b.style.marginTop = 4;
            return b;
        }

        private void RebuildRootCategories()
        {
            // Rebuilt on every RootMenu refresh so labels and enabled states follow the current
            // unit and charge.
            _rootCategories.Clear();
            var groups = GroupActives();
            // Race and Class buttons are always added, possibly disabled; Learned appears only
            // with at least one ability.
            AddCategoryButton(AbilitySource.Race, groups);
            AddCategoryButton(AbilitySource.Class, groups);
            if (Count(groups, AbilitySource.Learned) > 0)
                AddCategoryButton(AbilitySource.Learned, groups);
        }

        private void AddCategoryButton(AbilitySource src, Dictionary<AbilitySource, List<AbilityData>> map)
        {
            var btn = new Button { text = CategoryLabel(src) };
            // Disabled when the category is empty or while the unit is charging.
            btn.SetEnabled(Count(map, src) > 0 && _charge == null);
            btn.clicked += () =>
            {
                // Set before publishing, so it is already in place if the resulting phase change
                // arrives during Publish.
                _category = src;
                EventBus.Publish(new PlayerActRequestedEvent());
            };
            _rootCategories.Add(btn);
        }

        private void RebuildAbilityMenu()
        {
            _abilityList.Clear();
            var groups = GroupActives();
            // With Class selected and job "Knight" the title is "Knight   [Esc: back]"; with no
            // category it is "Abilities   [Esc: back]" and the list stays empty.
            _abilityTitle.text = (_category.HasValue
                ? CategoryLabel(_category.Value) : "Abilities") + "   [Esc: back]";
            // A category with no grouped abilities leaves the list empty without error.
            if (_category.HasValue && groups.TryGetValue(_category.Value, out var list))
                foreach (var a in list)
                    AddAbilityButton(a);
        }

        private void AddAbilityButton(AbilityData ability)
        {
            var res = _activeUnit.State.Resources;
            // The cost shown and checked comes from ActionSystem for this unit, not from the
            // ability alone.
            int stCost = ActionSystem.Instance.ComputeEffectiveCost(_activeUnit, ability);
            // Stamina must stay at or above the floor after paying: 10 stamina, cost 7, floor 0
            // leaves 3 and is enabled; with floor 5 it is disabled.
            bool canAfford = res.CurrentStamina - stCost >= res.StaminaFloor;

            // For example "Slash  ST:4  [2t]"; the tick suffix is omitted when ChargeTicks is zero
            // or less.
            string label = $"{ability.AbilityName}  ST:{stCost}"
                         + (ability.ChargeTicks > 0 ? $"  [{ability.ChargeTicks}t]" : "");

            var btn = new Button { text = label };
            btn.SetEnabled(canAfford);
            btn.clicked += () => EventBus.Publish(new PlayerAbilityChosenEvent(ability));
            _abilityList.Add(btn);
        }

        /// <summary>
        /// Reaction-only abilities are skipped, and the rest are bucketed by the spellbook's source
        /// for each ability key, keeping EquippedActives order; sources with no abilities have no
        /// key.
        /// </summary>
        private Dictionary<AbilitySource, List<AbilityData>> GroupActives()
        {
            var spellbook = _activeUnit.State.Spellbook;
            var map = new Dictionary<AbilitySource, List<AbilityData>>();
            foreach (var a in _activeUnit.State.EquippedActives())
            {
                if (a.ReactionOnly) continue;
                var src = spellbook.SourceOf(SpellbookLayer.KeyOf(a));
                if (!map.TryGetValue(src, out var list)) map[src] = list = new List<AbilityData>();
                list.Add(a);
            }
            return map;
        }

        /// <summary>
        /// A source missing from the map counts as zero, so callers need no key check.
        /// </summary>
        private static int Count(Dictionary<AbilitySource, List<AbilityData>> map, AbilitySource src)
            => map.TryGetValue(src, out var list) ? list.Count : 0;

        // Unit-data truth, live per ActiveUnit.
        private string CategoryLabel(AbilitySource src) => src switch
        {
            AbilitySource.Race => NamedOrDefault(_activeUnit.State.Race.RaceName, "Race"),
            AbilitySource.Class => NamedOrDefault(_activeUnit.State.Job.JobName, "Class"),
            _ => "Learned",
        };

        /// <summary>
        /// Null, empty or the literal "Undefined" fall back to the generic label, so Race or Class
        /// shows instead of a blank name.
        /// </summary>
        private static string NamedOrDefault(string value, string fallback)
            => string.IsNullOrEmpty(value) || value == "Undefined" ? fallback : value;
    }
}
