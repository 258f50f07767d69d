/*
 * Builds a list of manual save slots inside a caller-supplied container, as a Save view
 * (overwrite, create, delete) or a Load view (load, delete). The container holds a header, a slot
 * list and a footer; the footer is a single shared status area that each message or confirmation
 * prompt replaces. A local refresh delegate rebuilds the list from SaveSystem.ListSlots and is
 * called again after every successful save, overwrite or delete, so the cards always reflect the
 * current slots. Loading reports the chosen slot id through onLoad only when SaveSystem.Load
 * succeeds.
 */
using System;
using System.Globalization;
using Phalanx.Core;
using Phalanx.Party;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// Shared list‑of‑manual‑save‑slots UI, used by BOTH the pause screen (mode Save) and the
    /// start/continue screen (mode Load) — one implementation, two entry points / two modes.
    /// It only touches the manual multi‑slot data in <see cref="SaveSystem"/>.
    /// </summary>
    public static class SaveSlotsView
    {
        public enum Mode { Save, Load }

        public static void Build(VisualElement container, Mode mode, Action<string> onLoad, Action onClose)
        {
            // Clearing first lets Build be called again on the same container without stacking
            // duplicate views.
            container.Clear();
            container.style.minWidth = 540f;

            var head = Row();
            head.style.justifyContent = Justify.SpaceBetween;
            head.style.marginBottom = 10f;
            var title = new Label(mode == Mode.Save ? "Save Game" : "Load Game");
            title.AddToClassList("title");
            title.style.fontSize = 30f;
            head.Add(title);
            // Passing a null onClose leaves the header without a close button.
            if (onClose != null)
            {
                var close = Btn("✕", onClose);
                close.style.width = 40f;
                head.Add(close);
            }
            container.Add(head);

            var list = new VisualElement();
            container.Add(list);

            var footer = Row();
            footer.style.marginTop = 8f;
            footer.style.minHeight = 26f;
            container.Add(footer);

            // Replaces whatever the footer showed, including a pending confirmation, with a gold
            // status line.
            Action<string> msg = m =>
            {
                footer.Clear();
                var l = new Label(m);
                l.style.color = Palette.Gold;
                footer.Add(l);
            };

            // Shows a prompt with Confirm and Cancel in the footer. Confirm runs yes without
            // clearing the footer itself, so each yes handler must refresh or post a message to
            // replace the prompt. Cancel only empties the footer.
            Action<string, Action> confirm = (m, yes) =>
            {
                footer.Clear();
                var l = new Label(m);
                l.style.color = Palette.Amber;
                l.style.flexGrow = 1f;
                footer.Add(l);
                footer.Add(Btn("Confirm", yes));
                var no = Btn("Cancel", () => footer.Clear());
                no.style.marginLeft = 6f;
                footer.Add(no);
            };

            // Declared as null before the card builder so the button closures can capture it. It
            // is assigned below and called once before any button can be clicked.
            Action refresh = null;

            VisualElement buildSlotCard(SaveSystem.SlotInfo slot)
            {
                var m = slot.Meta;
                var card = new VisualElement();
                card.AddToClassList("panel");
                card.style.marginBottom = 8f;
                card.style.paddingTop = 10f;
                card.style.paddingBottom = 10f;
                card.style.paddingLeft = 12f;
                card.style.paddingRight = 12f;

                var top = Row();
                top.style.justifyContent = Justify.SpaceBetween;
                // An empty character name shows as a dash on the card. The confirmation texts
                // still use the raw name.
                var who = new Label(string.IsNullOrEmpty(m.MainCharacter) ? "—" : m.MainCharacter);
                who.style.fontSize = 22f;
                who.style.unityFontStyleAndWeight = FontStyle.Bold;
                who.style.color = Palette.Amber;
                top.Add(who);
                var when = new Label(FormatWhen(m.SavedUtc));
                when.style.fontSize = 11f;
                when.style.color = Palette.CoolGray;
                top.Add(when);
                card.Add(top);

                var stats = new Label($"Party {m.PartySize}     ·     {PlayTime(m.SecondsPlayed)}     ·     {Loc(m.LocationName)}");
                stats.style.fontSize = 13f;
                stats.style.color = Palette.Tan;
                stats.style.marginTop = 4f;
                card.Add(stats);

                var story = new Label($"Beat {m.StoryIndex}: {(string.IsNullOrEmpty(m.StoryTitle) ? "Prologue" : m.StoryTitle)}");
                story.style.fontSize = 13f;
                story.style.color = Palette.Tan;
                story.style.marginTop = 1f;
                card.Add(story);

                var acts = Row();
                acts.style.marginTop = 8f;
                acts.style.justifyContent = Justify.FlexEnd;

                // Overwriting needs an existing party and reports "No party to save." otherwise.
                // Loading instead creates a party if none exists and fills it from the slot.
                if (mode == Mode.Save)
                    acts.Add(Btn("Overwrite", () => confirm("Overwrite " + m.MainCharacter + "'s save?", () =>
                    {
                        var party = PartyState.Instance;
                        if (party == null) { msg("No party to save."); return; }
                        SaveSystem.Save(party, slot.Id);
                        refresh();
                        msg("Overwrote " + m.MainCharacter + "'s save ✓");
                    })));
                else
                    acts.Add(Btn("Load", () =>
                    {
                        var party = PartyState.EnsureExists();
                        // A failed load keeps the view open and reports possible corruption in the
                        // footer.
                        if (SaveSystem.Load(party, slot.Id)) onLoad?.Invoke(slot.Id);
                        else msg("Load failed — save may be corrupt.");
                    }));

                var del = Btn("Delete", () => confirm("Delete " + m.MainCharacter + "'s save?", () =>
                {
                    SaveSystem.Delete(slot.Id);
                    refresh();
                    msg("Deleted.");
                }));
                del.style.marginLeft = 6f;
                acts.Add(del);
                card.Add(acts);
                return card;
            }

            refresh = () =>
            {
                list.Clear();
                // Clearing the footer here drops any stale prompt, so the message posted right
                // after a refresh is the only footer content.
                footer.Clear();
                if (mode == Mode.Save)
                {
                    var newBtn = Btn("＋   New Save File", () =>
                        confirm("Create a new save file?", () =>
                        {
                            var party = PartyState.Instance;
                            if (party == null) { msg("No party to save."); return; }
                            // Each new save gets a fresh id from SaveSystem.NewSlotId, so existing
                            // slots are left untouched.
                            SaveSystem.Save(party, SaveSystem.NewSlotId());
                            refresh();
                            msg("New save created ✓");
                        }));
                    newBtn.style.marginBottom = 10f;
                    list.Add(newBtn);
                }
                var slots = SaveSystem.ListSlots();
                // An empty list shows a mode-specific hint. In Save mode the New Save button stays
                // above it.
                if (slots.Count == 0)
                {
                    var empty = new Label(mode == Mode.Save ? "No saves yet — create one above." : "No saved games.");
                    empty.style.color = Palette.Tan;
                    empty.style.marginTop = 8f;
                    list.Add(empty);
                }
                else
                    foreach (var slot in slots) list.Add(buildSlotCard(slot));
            };
            refresh();
        }

        /// <summary>
        /// Integer hours and leftover minutes, with seconds dropped; for example, 3725 becomes
        /// 1H2M, and zero or negative becomes 0H0M.
        /// </summary>
        static string PlayTime(long s) { if (s <= 0) return "0H0M"; return $"{s / 3600}H{s % 3600 / 60}M"; }
        /// <summary>
        /// A null, empty or dash location reads as "Unknown".
        /// </summary>
        static string Loc(string l) => string.IsNullOrEmpty(l) || l == "—" ? "Unknown" : l;
        /// <summary>
        /// RoundtripKind keeps a UTC marker from the stored timestamp, so ToLocalTime shifts it to
        /// local time. An unparsable string yields an empty label.
        /// </summary>
        static string FormatWhen(string iso) =>
            DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var d) ? d.ToLocalTime().ToString("MMM d, HH:mm") : "";

        /// <summary>
        /// A horizontal flex row with vertically centred children, shared by the header, footer and
        /// card rows.
        /// </summary>
        static VisualElement Row() => new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center }
        };

        /// <summary>
        /// Every button gets the ghost-btn class and the same padding, so header, card and footer
        /// buttons look alike.
        /// </summary>
        static Button Btn(string text, Action onClick)
        {
            var b = new Button(onClick) { text = text };
            b.AddToClassList("ghost-btn");
            b.style.paddingTop = 6f;
            b.style.paddingBottom = 6f;
            b.style.paddingLeft = 12f;
            b.style.paddingRight = 12f;
            return b;
        }
    }
}
