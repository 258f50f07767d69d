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
    /// The strike preview: shows a CombatPreviewShownEvent to the player as text (attacker → defender,
    /// ability, predicted damage, hit and crit chances, the defender's reaction chances) until the
    /// CombatPreviewHiddenEvent. The player's own strike offers Confirm (PlayerConfirmAttackEvent) and
    /// Cancel (PlayerMenuBackEvent); an enemy strike on a unit that may react offers the reactions it can
    /// afford and "No reaction" (PlayerReactionChosenEvent); any other enemy strike waits for a key or a
    /// click, which EnemyTurnController reads itself.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class CombatPreviewDialog : MonoBehaviour
    {
        private UIDocument _doc;

        private void Awake()
        {
            _doc = GetComponent<UIDocument>();
            _doc.sortingOrder = 100; // over the command menu
        }

        private void OnEnable()
        {
            // Registration with UIPointerGuard and the event subscriptions last only while
            // enabled, and OnDisable undoes both.
            UIPointerGuard.Register(_doc);
            EventBus.Subscribe<CombatPreviewShownEvent>(OnShown);
            EventBus.Subscribe<CombatPreviewHiddenEvent>(OnHidden);
        }

        private void OnDisable()
        {
            UIPointerGuard.Unregister(_doc);
            EventBus.Unsubscribe<CombatPreviewShownEvent>(OnShown);
            EventBus.Unsubscribe<CombatPreviewHiddenEvent>(OnHidden);
        }

        /// <summary>
        /// Clearing the root is the whole hide, since the dialog keeps no other state between
        /// previews.
        /// </summary>
        private void OnHidden(CombatPreviewHiddenEvent _) => _doc.rootVisualElement.Clear();

        private void OnShown(CombatPreviewShownEvent e)
        {
            var root = _doc.rootVisualElement;
            // Clearing first means a second Shown without a Hidden replaces the card instead of
            // stacking another one.
            root.Clear();
            UITheme.Apply(root);
            // The full-screen frame lets clicks through to the battlefield; only the card's buttons pick.
            root.pickingMode = PickingMode.Ignore;
            root.style.flexGrow = 1;
            root.style.justifyContent = Justify.FlexEnd;
            root.style.alignItems = Align.Center;

            var card = new VisualElement();
            card.style.minWidth = 340;
            card.style.marginBottom = 28;
            card.style.paddingTop = card.style.paddingBottom = 14;
            card.style.paddingLeft = card.style.paddingRight = 20;
            card.style.alignItems = Align.Center;
            PanelBg.Feather(card);

            // Targets past the named defender show as "+N". Three targets give "+2", while a
            // single target, an empty array or a null array add nothing.
            int more = e.Targets != null ? e.Targets.Length - 1 : 0;
            string defender = e.Defender.UnitName;
            card.Add(Line($"{e.Attacker.UnitName}  →  {defender}{(more > 0 ? $" +{more}" : "")}", Palette.Gold, bold: true));
            card.Add(Line(e.Ability.AbilityName, Palette.Tan, bold: true));
            card.Add(Line($"{Outcome(e)}   Hit {e.HitPercent}%   Crit {e.CritPercent}%", Color.white));
            string chances = Chances(e);
            if (chances != null) card.Add(Line($"{defender} may react: {chances}", Palette.CoolGray));
            if (!string.IsNullOrEmpty(e.HazardLabel)) card.Add(Line(e.HazardLabel, Palette.Amber));

            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.flexWrap = Wrap.Wrap;
            actions.style.justifyContent = Justify.Center;
            actions.style.marginTop = 10;
            // The order of these checks matters. Player control wins over a reaction prompt. A
            // player-faction attacker that is neither player-controlled nor prompting gets no
            // buttons and no hint.
            if (e.PlayerControlled)
            {
                actions.Add(Choice("Confirm", () => EventBus.Publish(new PlayerConfirmAttackEvent())));
                actions.Add(Choice("Cancel", () => EventBus.Publish(new PlayerMenuBackEvent())));
            }
            else if (e.ReactionPrompt)
            {
                card.Add(Line("React:", Palette.Tan));
                AddReactions(actions, e);
            }
            else if (e.Attacker.Faction != Faction.Player)
            {
                card.Add(Line("Press any key or click to continue", Palette.CoolGray));
            }
            card.Add(actions);
            root.Add(card);
        }

        private static string Outcome(CombatPreviewShownEvent e)
        {
            // Immunity replaces the numeric prediction entirely.
            if (e.Immune) return "Immune";
            // A negative prediction means healing and is shown as a positive number: -12 reads
            // "Heal 12".
            return e.PredictedDamage < 0 ? $"Heal {-e.PredictedDamage}" : $"Damage {e.PredictedDamage}";
        }

        /// <summary>The defender's reaction chances against this strike, or null when it has none.</summary>
        private static string Chances(CombatPreviewShownEvent e)
        {
            var parts = new List<string>();
            if (e.DodgeChance > 0) parts.Add($"Dodge {e.DodgeChance}%");
            if (e.CounterChance > 0) parts.Add($"Counter {e.CounterChance}%");
            if (e.BlockChance > 0) parts.Add($"Block {e.BlockChance}%");
            // Returns null rather than an empty string, so the caller can drop the whole "may
            // react" line.
            return parts.Count > 0 ? string.Join("   ", parts) : null;
        }

        /// <summary>The reactions the defender can afford: the built-ins with a chance and the stamina the
        /// event names, the held reactions (as EnemyTurnController raises the prompt for them), then "No reaction".</summary>
        private static void AddReactions(VisualElement row, CombatPreviewShownEvent e)
        {
            var defender = e.Defender;
            // Affordability is checked against the defender's live stamina. Built-in costs come
            // from the event, while held-reaction costs come from ActionSystem.
            int stamina = defender.State.Resources.CurrentStamina;
            AddBuiltin(row, ReactionChoice.Dodge, e.DodgeChance, e.DodgeCost, stamina);
            AddBuiltin(row, ReactionChoice.Counter, e.CounterChance, e.CounterCost, stamina);
            AddBuiltin(row, ReactionChoice.Block, e.BlockChance, e.BlockCost, stamina);
            foreach (var a in defender.State.Spellbook.Abilities)
            {
                // Abilities tied to a built-in reaction are skipped here because AddBuiltin
                // already offers them with the event's chance and cost, so none appears twice.
                if (a == null || !a.UsableAsReaction || a.BuiltinReaction != ReactionChoice.None) continue;
                int cost = ActionSystem.Instance.ComputeEffectiveCost(defender, a);
                if (stamina < cost) continue;
                // A held reaction is sent as ReactionChoice.None together with the ability. "No
                // reaction" sends None with no ability, and that is how the two are told apart.
                row.Add(Choice(a.AbilityName, () => EventBus.Publish(new PlayerReactionChosenEvent(ReactionChoice.None, a)), cost));
            }
            row.Add(Choice("No reaction", () => EventBus.Publish(new PlayerReactionChosenEvent(ReactionChoice.None))));
        }

        private static void AddBuiltin(VisualElement row, ReactionChoice choice, int chance, int cost, int stamina)
        {
            // A built-in is offered only with a positive chance and enough stamina. Stamina equal
            // to the cost is enough.
            if (chance <= 0 || stamina < cost) return;
            row.Add(Choice(choice.ToString(), () => EventBus.Publish(new PlayerReactionChosenEvent(choice)), cost));
        }

        /// <summary>A button named after its choice (so it can be found by the plain name), its stamina cost
        /// shown when it has one.</summary>
        private static Button Choice(string name, Action onClick, int cost = -1)
        {
            // The default cost of -1 means no suffix. A cost of 0 still shows "(0 ST)".
            var b = new Button(onClick) { name = name, text = cost >= 0 ? $"{name} ({cost} ST)" : name };
            b.style.minWidth = 92;
            b.style.marginLeft = b.style.marginRight = 4;
            b.style.marginTop = 4;
            return b;
        }

        private static Label Line(string text, Color color, bool bold = false)
        {
            // Labels ignore the pointer, so only the buttons take clicks.
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.style.color = color;
            l.style.marginBottom = 3;
            if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
            return l;
        }
    }
}
