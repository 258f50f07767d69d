/*
 * Builds a party member's effective profile from its template plus the saved progression and
 * loadout. Job and race prefer the progression's picks looked up in GameContent and fall back to
 * the template. EffectiveStats adds template base, race, job, per-level class growth and equipment
 * modifiers. Equipment and passives use the player's saved lists only once their chosen flag is
 * set, and template defaults otherwise. PopulateActives teaches template abilities and equips
 * saved or memory-bounded default actives. SnapshotActives copies the equipped state back into a
 * LoadoutData for saving.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace Phalanx.Party {
    public static class UnitBuilder {
        // current chosen class, falling back to the template's starting job
        public static Phalanx.Data.JobDataSO EffectiveJob(PartyMember m) {
            if (m == null) return null;
            // A null GameContent instance, or an id that resolves to no job, falls through to the
            // template's StartingJob; with no template the result is null.
            Phalanx.Data.JobDataSO cls =
                Phalanx.Data.GameContent.Instance != null
                    ? Phalanx.Data.GameContent.Instance.Job(m.Progression?.CurrentClassId)
                    : null;
            return cls != null ? cls : (m.Template != null ? m.Template.StartingJob : null);
        }

        // chosen stage race, falling back to the template's race
        public static Phalanx.Data.RaceDataSO EffectiveRace(PartyMember m) {
            if (m == null) return null;
            Phalanx.Data.RaceDataSO rs =
                Phalanx.Data.GameContent.Instance != null
                    ? Phalanx.Data.GameContent.Instance.Race(m.Progression?.RaceStageId)
                    : null;
            return rs != null ? rs : (m.Template != null ? m.Template.Race : null);
        }

        // total growth/contributions from each class active at its level
        public static Phalanx.Units.StatBlock ClassGrowth(PartyMember m, out int hp, out int stamina, out int speed) {
            // The out values must be set before the early return, so all three start at zero.
            hp = stamina = speed = 0;
            var growth = new Phalanx.Units.StatBlock();
            var content = Phalanx.Data.GameContent.Instance;
            if (m?.Progression == null || content == null) return growth;

            // Every class recorded in the progression contributes, not only the current one, so
            // growth from several classes stacks.
            foreach (var kv in m.Progression.Classes) {
                var jd = content.Job(kv.Key);
                // Level 1 adds nothing; level 4 gives extra 3, adding three times GrowthPerLevel
                // and three times HPPerLevel. Levels below 1 clamp to zero and are skipped.
                int extra = System.Math.Max(0, kv.Value.Level - 1);
                if (jd == null || extra == 0) continue;
                growth += jd.GrowthPerLevel * extra;
                hp += jd.HPPerLevel * extra;
                stamina += jd.StaminaPerLevel * extra;
                speed += jd.SpeedPerLevel * extra;
            }
            return growth; // HP/Stamina/Speed above are passed back via out
        }

        // template base + race + job + class growth + equipment modifiers
        public static (int level, int hp, int stamina, int speed, Phalanx.Units.StatBlock stats) EffectiveStats(
            PartyMember m
        ) {
            var t = m?.Template;
            // Without a template the member gets level 1 and zero stats, even if progression
            // exists.
            if (t == null) return (1, 0, 0, 0, new Phalanx.Units.StatBlock());

            var race = EffectiveRace(m);
            var job = EffectiveJob(m);
            var growth = ClassGrowth(m, out int grownHp, out int grownSta, out int grownSpd);
            var equip = EffectiveEquipment(m);
            // The reported level is the progression level of the effective job, with a minimum of
            // 1, and is 1 when there is no progression.
            int jobLv = m.Progression != null
                ? System.Math.Max(1, m.Progression.LevelOf(Phalanx.Data.GameContent.JobKey(job))) : 1;
            int hp = 0, sta = 0, spd = 0;
            var stats = new Phalanx.Units.StatBlock();
            foreach (var it in equip) {
                hp += it.HPModifier;
                sta += it.StaminaModifier;
                spd += it.SpeedModifier;
                stats += it.StatModifiers;
            }

            // Example: BaseHP 30, race +5, no job, grown HP 6 and equipment +2 give 43.
            int hpTotal = t.BaseHP + (race != null ? race.HPModifier : 0)
                                   + (job != null ? job.HPModifier : 0) + grownHp + hp;
            int staTotal = t.BaseStamina + (race != null ? race.StaminaModifier : 0)
                                         + (job != null ? job.StaminaModifier : 0) + grownSta + sta;
            int spdTotal = t.BaseSpeed + (race != null ? race.SpeedModifier : 0)
                                       + (job != null ? job.SpeedModifier : 0) + grownSpd + spd;
            // A missing race or job contributes an empty StatBlock, so only the remaining terms
            // are summed.
            var total = t.BaseStats
                    + (race != null ? race.StatModifiers : new Phalanx.Units.StatBlock())
                    + (job != null ? job.StatModifiers : new Phalanx.Units.StatBlock())
                    + growth
                    + stats;
            return (jobLv, hpTotal, staTotal, spdTotal, total);
        }

        // race + class + base + equipment
        public static IEnumerable<Phalanx.Units.AbilityData> TemplateAbilities(Phalanx.Data.UnitTemplateSO t) {
            if (t == null) {
                yield break;
            }
            if (t.Race != null && t.Race.RaceAbilities != null) {
                foreach (var a in t.Race.RaceAbilities) {
                    if (a != null)
                        yield return a;
                }
            }
            if (t.StartingJob != null && t.StartingJob.JobAbilities != null) {
                foreach (var a in t.StartingJob.JobAbilities) {
                    if (a != null)
                        yield return a;
                }
            }
            if (t.Abilities != null) {
                foreach (var a in t.Abilities) {
                    if (a != null)
                        yield return a;
                }
            }
            // item-granted knowledge: equipping the item confers its skill
            if (t.Equipment != null) {
                // Null items and items without a granted list are skipped.
                foreach (var item in t.Equipment) {
                    if (item == null || item.GrantedAbilities == null) {
                        continue;
                    }
                    foreach (var a in item.GrantedAbilities) {
                        if (a != null)
                            yield return a;
                    }
                }
            }
        }

        public static void PopulateActives(
            Phalanx.Units.CharacterState state, Phalanx.Data.UnitTemplateSO t, LoadoutData saved,
            Phalanx.Units.AbilityData fallback
        ) {
            var book = state.Spellbook;
            var loadout = state.Loadout;
            // Materialised once because the pool is walked twice, first to learn and then for
            // default placement.
            var pool = TemplateAbilities(t).ToList();
            // Every pool ability is learned regardless of memory; only equipping is limited.
            foreach (var a in pool) {
                book.Learn(a, Phalanx.Units.AbilitySource.Learned);
            }

            // restore a prior (validated) choice or lay out a default set within memory;
            // place exactly the saved IDs the spellbook knows
            if (saved != null && !saved.IsEmpty) {
                // Saved IDs the spellbook doesn't know are dropped, and the rest are tried in
                // saved order.
                foreach (var id in saved.Actives) {
                    if (book.Has(id)) {
                        loadout.EquipActive(id);
                    }
                }
            } else {
                // The memory budget comes from querying the state, so it reflects whatever that
                // query applies.
                int mem = state.Query(new Phalanx.Units.MemoryContext()).Memory;
                int spent = 0;
                foreach (var a in pool) {
                    int cost = System.Math.Max(0, a.MemoryCost);
                    // Greedy in pool order, and EquipActive is only called when the cost fits.
                    // With memory 5 and costs 3, 3, 2, the first is equipped (spent 3), the second
                    // is skipped (6 > 5) and the third fits (spent 5). A failed equip spends
                    // nothing.
                    if (spent + cost <= mem && loadout.EquipActive(Phalanx.Units.SpellbookLayer.KeyOf(a))) {
                        spent += cost;
                    }
                }
            }

            // If neither path left anything equipped, the fallback is learned and equipped.
            if (fallback != null && !state.EquippedActives().Any()) {
                book.Learn(fallback, Phalanx.Units.AbilitySource.Learned);
                loadout.EquipActive(Phalanx.Units.SpellbookLayer.KeyOf(fallback));
            }
        }

        // chosen equipment, or the template default until the player chooses
        public static List<Phalanx.Units.EquipmentItemSO> EffectiveEquipment(PartyMember m) {
            var list = new List<Phalanx.Units.EquipmentItemSO>();
            if (m == null) {
                return list;
            }
            // Once EquipmentChosen is set, an empty or unresolvable chosen list yields no
            // equipment rather than the template defaults. With no GameContent instance, every ID
            // resolves to nothing.
            if (m.Loadout != null && m.Loadout.EquipmentChosen) {
                var content = Phalanx.Data.GameContent.Instance;
                if (m.Loadout.Equipment != null) {
                    foreach (var id in m.Loadout.Equipment) {
                        var item = content != null ? content.Item(id) : null;
                        if (item != null) {
                            list.Add(item);
                        }
                    }
                }
            } else if (m.Template != null && m.Template.Equipment != null) {
                foreach (var item in m.Template.Equipment) {
                    if (item != null) {
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        // template default until the player chooses
        public static List<Phalanx.Units.PassiveSO> EffectivePassives(PartyMember m) {
            var list = new List<Phalanx.Units.PassiveSO>();
            if (m == null) {
                return list;
            }
            // Same rule as equipment: once PassivesChosen is set the template passives are
            // ignored, and unknown IDs are dropped.
            if (m.Loadout != null && m.Loadout.PassivesChosen) {
                var content = Phalanx.Data.GameContent.Instance;
                if (m.Loadout.Passives != null) {
                    foreach (var id in m.Loadout.Passives) {
                        var passive = content != null ? content.Passive(id) : null;
                        if (passive != null) {
                            list.Add(passive);
                        }
                    }
                }
            } else if (m.Template != null && m.Template.Passives != null) {
                foreach (var passive in m.Template.Passives) {
                    if (passive != null) {
                        list.Add(passive);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// True as soon as any effective passive sets GrantsDualWield.
        /// </summary>
        public static bool GrantsDualWield(PartyMember m) {
            foreach (var p in EffectivePassives(m)) {
                if (p != null && p.GrantsDualWield) {
                    return true;
                }
            }
            return false;
        }

        // resolve to slots; two accessories fill Accessory1 / Accessory2
        public static Dictionary<Phalanx.Units.EquipmentSlot, Phalanx.Units.EquipmentItemSO> ResolveSlots(
            IEnumerable<Phalanx.Units.EquipmentItemSO> items
        ) {
            var map = new Dictionary<Phalanx.Units.EquipmentSlot, Phalanx.Units.EquipmentItemSO>();
            if (items == null) return map;
            foreach (var it in items) {
                if (it == null) continue;
                var slot = it.Slot;
                // The first generic accessory goes to Accessory1 and the second to Accessory2. A
                // third overwrites Accessory2, and for other slots a later item replaces an
                // earlier one.
                if (slot == Phalanx.Units.EquipmentSlot.Accessory)
                    slot = map.ContainsKey(Phalanx.Units.EquipmentSlot.Accessory1)
                        ? Phalanx.Units.EquipmentSlot.Accessory2 : Phalanx.Units.EquipmentSlot.Accessory1;
                map[slot] = it;
            }
            return map;
        }

        // equipped actives -> saveable loadout
        public static void SnapshotActives(Phalanx.Units.CharacterState state, LoadoutData into) {
            // A null target is ignored, but state itself is dereferenced without a check.
            if (into == null) {
                return;
            }
            // A new list, so later changes to the live loadout don't alter the snapshot.
            into.Actives = new List<string>(state.Loadout.Actives);
            into.Movement = state.Loadout.MovementId;
            // Passives are only overwritten when a non-empty passive loadout exists; otherwise the
            // target keeps its previous Passives.
            if (state.PassiveLoadout != null && state.PassiveLoadout.Count > 0) {
                into.Passives = state.PassiveLoadout.EquippedIds.ToList();
            }
        }
    }
}
