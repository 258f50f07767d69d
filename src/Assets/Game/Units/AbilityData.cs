using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// An ability = a STAMINA COST, a targeting mode with its range / area, and a series of EFFECTS applied in order on a
    /// successful ability resolution, plus its visuals, animation and mastery tiers.
    ///
    /// The same ScriptableObject is both a <b>spell</b> (to cast) and a <b>reaction</b> (chosen against an incoming hit) — flag it per-use:
    ///   UsableAsReaction — shows in the Reactions panel;
    ///   ReactionOnly     — only usable as a reaction, so it is left out of the equipped actives.
    /// Built-in reactions (Dodge / Block / Counter) are the abilities with BuiltinReaction != None — DefenseLayer reads their
    /// values as the base, which status/passive effects modify (see <see cref="BuiltinReaction"/>).
    /// IsBlockable (default on) lets an ally's Dodge/Block cover the target.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/AbilityData")]
    public class AbilityData : ScriptableObject
    {
        [Header("Identity")]
        public string Id;
        public string AbilityName;
        [TextArea(2, 4)] public string Description;
        public Sprite Icon;

        [Header("Cost")]
        public AbilityCategory Category;
        /// <summary>
        /// The [Min] attributes on these ints only clamp values typed into the inspector. Code that
        /// assigns the fields is not clamped.
        /// </summary>
        [Min(0f)] public int StaminaCost;       // spent when the ability resolves
        [Min(0f)] public int ChargeTicks;        // 0 = instant, resolve same turn; >0 = the channel time (combat ticks) to wait before it goes off
        [Min(0f)] public int AreaRadius;         // Chebyshev tile area of effect — 0 = single tile; 1 = adjacent plus diagonal etc.
        public TargetingMode Targeting;
        public TrajectoryType Trajectory;   // clip / drag the aim arrow, or swing the crosshair

        [Header("Base Effects (Level 1) — applied in order on a successful resolution")]
        // Authored visibly: each entry's foldout shows its dropdown TYPE NAME (via the SerializeReference type list).
        [SerializeReference] public AbilityEffect[] Effects;

        [Header("Base Visuals (Level 1)")]
        public AbilityVisual Visual;             // named presentation overrides (laser / beam / glow …) — null = the default gradient zap
        public ProjectileSO Projectile;          // overrides the gradient zap with a sprite-sheet or 3-D projectile (null = zap). AoE overlay comes from Visual.
        public SwingVfxSO Swing;                 // cosmetic slash / burst played at the caster for SELF and PROJECTILE abilities (null / disabled = none)
        public GameObject ProjectilePrefab;      // AUTHORED projectile — a prefab (VFX graph, particles…) the battle work instantiates + travels for PROJECTILE abilities (priority fallback when no Projectile so / ProjectileVfx)
        [Min(0f)] public float DetonationRadius; // > 0: the fired VFX is scaled to this radius (tiles) over the impact tile. 0 = prefab's own scale.

        [Header("Base Animation (Level 1)")]
        public AbilityAnim Animation;            // Idle / Move / Cast (windup+loop+release) / OnImpact / Flinch / Defeat / OnDefeat — see AbilityAnim

        [Header("Mastery tiers (unlocked by the caster's affinity in MasteryElement)")]
        public ElementFlags MasteryElement;            // which affinity leveling this ability (None = its main damage element)
        public AbilityMasteryTier[] MasteryTiers;      // 1…5 tiers; base = the fields above (Level 1)

        [Header("Audio")]
        public string SfxId;                  // fired when this ability resolves — resolved through the project SfxRegistry
                                              // (null/empty/not-yet-registered = silently skipped). Assign clip refs in the
                                              // "Project Sfx" window (Phalanx/Sound/Project Sfx…), then Pull & Generate to regen SfxCatalog.

        [Header("Flags")]
        public bool BlockedWhileCharging;     // can't be resolved while the caster is still charging its own cast
        public bool EndsTurn;                 // resolving this ends the caster's whole multi-ability turn
        public bool Contact;

        [Header("Reaction (when chosen in response to an incoming hit)")]
        public bool UsableAsReaction;                // shows this in the Reactions panel
        /// <summary>
        /// EquippedActives filters on this flag alone. A ReactionOnly ability is kept out of the
        /// actives even if UsableAsReaction is off.
        /// </summary>
        public bool ReactionOnly;                    // forced reaction: only usable as a reaction
        public ReactionChoice BuiltinReaction;              // None for normal abilities. Dodge/Block/Counter abilities point their
                                                       // built-in DefenseLayer behaviour at this ability; its reaction-cost field holds
                                                       // the BASE value the defense layer reads (status/passive effects modify it).
        public bool ReactionAvoids;                  // user bit; IGNORED by the built-ins (Dodge/Block drive their Avoid via the Avoid_Incoming effect)

        // Generic-reaction command payload (for user-authored reaction ScriptableObjects)
        public int ReactionFlatMitigation;           //   adds to the defense's flat mitigation (for this hit)
        [Range(0f, 1f)] public float ReactionDamageReduction; //   multiplies the incoming damage down (after element/mitigation)
        public int ReactionRetaliateDamage;          //   extra damage dealt back (raw MagicPAtk) to a Physical attacker
        public string ReactionAttackerStatusId;      //   applies this status TO the attacker …
        public int ReactionAttackerStatusDuration;   //   … for this many combat ticks
        public int ReactionSelfHeal;                 //   heals the defending unit
        public string ReactionSelfStatusId;          //   applies this status TO the defender
        public int ReactionSelfStatusDuration;

        [Header("Built-in reaction base (Dodge/Block/Counter — read by DefenseLayer)")]
        public int ReactionStaminaCost;              // the shared stamina cost of the built-in defense (held deck-wide)
        public int ReactionSoakBase;                 // Base Soak the built-in defense exports
        public CombatStat ReactionSoakScaleStat;     // which defender stat the built-in soak scales with (MagicDefense/PhysDefense …; None = flat only)
        public float ReactionSoakPerPoint;           // built-in soak per point of ReactionSoakScaleStat beyond the floor
        public bool RipostesWithBasicAttack;          // on built-in Counter defenses: the counter ripostes with the wielder's basic attack

        // ---- DERIVED kind/flavour (read-only, from the composition) ----
        public bool IsTileAoE
        {
            get
            {
                switch (Targeting)
                {
                    // Only the AoE* modes are tile areas. The board-wide All* modes are left out
                    // here and are counted only by IsAreaEffect.
                    case TargetingMode.AoE: case TargetingMode.AoEEnemy: case TargetingMode.AoEAlly: case TargetingMode.AoECorpse: case TargetingMode.AoEDowned: return true;
                    default: return false;
                }
            }
        }
        /// <summary>"Area effect" flavour only — every tile-AoE composition, or instant board-wide targeting.</summary>
        public bool IsAreaEffect
        {
            get
            {
                // Every tile AoE is also an area effect, so the All* switch below only has to
                // cover the board-wide modes.
                if (IsTileAoE) return true;
                switch (Targeting)
                {
                    case TargetingMode.AllEnemies: case TargetingMode.AllAllies: case TargetingMode.AllCorpses: case TargetingMode.AllDowned: return true;
                    default: return false;
                }
            }
        }

        /// <summary>The FIRST effect of a type — each effect-typed accessor below funnels through this, so a composition
        /// can hold SEVERAL effects while single-effect compositions resolve exactly as before.</summary>
        T FirstEffect<T>() where T : AbilityEffect
        {
            // A null array and null entries are both tolerated, because `is` never matches null.
            // The result is null when no entry of type T exists. Only the base Effects are
            // searched, never a mastery tier's AddedEffects, so DealsDamage, IsHealing and
            // MasteryElementResolved describe the level-1 composition only.
            if (Effects != null) foreach (var e in Effects) if (e is T t) return t;
            return null;
        }

        public DamageEffect Damage       { get { return FirstEffect<DamageEffect>(); } }
        public HealEffect HealPart       { get { return FirstEffect<HealEffect>(); } }
        public LifegainEffect LifegainPart { get { return FirstEffect<LifegainEffect>(); } }
        public ApplyStatusEffect StatusApplied { get { return FirstEffect<ApplyStatusEffect>(); } }
        /// <summary>Per-target status removal (the Cure composition's effect).</summary>
        public RemoveStatusEffect StatusRemoval { get { return FirstEffect<RemoveStatusEffect>(); } }
        public bool DealsDamage { get { return Damage != null; } }
        public bool IsHealing { get { return HealPart != null || LifegainPart != null; } }
        /// <summary>True when the targeting reaches the downed.</summary>
        public bool TargetsDowned { get { return Targeting == TargetingMode.SingleDowned || Targeting == TargetingMode.AoEDowned || Targeting == TargetingMode.AllDowned; } }
        /// <summary>
        /// Self and every ally, corpse and downed mode count as beneficial. Any mode not listed
        /// here returns false, including one added to TargetingMode later.
        /// </summary>
        public bool IsBeneficialTargeting
        {
            get
            {
                switch (Targeting)
                {
                    case TargetingMode.Self: case TargetingMode.SingleAlly: case TargetingMode.AllAllies: case TargetingMode.AoEAlly:
                    case TargetingMode.SingleCorpse: case TargetingMode.AllCorpses: case TargetingMode.AoECorpse:
                    case TargetingMode.SingleDowned: case TargetingMode.AoEDowned: case TargetingMode.AllDowned: return true;
                    default: return false;
                }
            }
        }

        // The caster's resolved mastery AFFINITY element — EXACTLY ONE affinity per ability. An explicit
        // MasteryElement wins; otherwise it inherits the main damage effect's element; otherwise None.
        public ElementFlags MasteryElementResolved => MasteryElement != ElementFlags.None ? MasteryElement : (Damage?.Element ?? ElementFlags.None);
        /// <summary>
        /// A null MasteryTiers array reads as zero tiers, not an error.
        /// </summary>
        public int MasteryTierCount => MasteryTiers?.Length ?? 0;
        /// <summary>The EFFECT LIST at a 1-based mastery tier: the base effects followed by every mastery tier THROUGH
        /// it (1…N) whose AddedEffects cumulate. tier &lt;= 0 = just the base composition.</summary>
        public System.Collections.Generic.IEnumerable<AbilityEffect> EffectsAt(int tier)
        {
            // Base entries come first, then each unlocked tier's additions in tier order, with
            // nulls skipped in both arrays. Example: tier 2 yields the base effects, then
            // MasteryTiers[0].AddedEffects, then MasteryTiers[1].AddedEffects. A tier above
            // MasteryTiers.Length stops at the last tier, and tier 0 or below adds nothing.
            if (Effects != null) foreach (var e in Effects) if (e != null) yield return e;
            for (int i = 0; i < tier && MasteryTiers != null && i < MasteryTiers.Length; i++)
                if (MasteryTiers[i]?.AddedEffects != null) foreach (var e in MasteryTiers[i].AddedEffects) if (e != null) yield return e;
        }
        /// <summary>BASE power ("strength") at a tier: BONUSES add, then the MULTIPLIERS apply (× each tier's
        /// multiplier, default ×1) — so a tier can say "+1 damage" or "×3 damage" or both, independently,
        /// cumulating in order. Callers feed effect's base power through this.</summary>
        public float PowerAt(int tier, float basePower)
        {
            // Tier N applies MasteryTiers[0] through [N-1] in order. A null tier is skipped
            // without breaking the chain.
            float p = basePower;
            for (int i = 0; i < tier && MasteryTiers != null && i < MasteryTiers.Length; i++)
            {
                var m = MasteryTiers[i]; if (m == null) continue;
                // Order matters: a tier's bonus is scaled by its own multiplier and by every later
                // one. Example: base 10, then tier 1 with +2 and ×1.5 gives (10+2)×1.5 = 18, then
                // tier 2 with +0 and ×2 gives 36. A multiplier of zero or less is read as ×1, so a
                // tier can never zero out or flip the power.
                p = (p + m.BonusPower) * (m.PowerMultiplier <= 0f ? 1f : m.PowerMultiplier);
            }
            return p;
        }
        /// <summary>The authored AreaRadius, overridden by the LATEST mastery tier ≤ the caster's that authors one (-1 = inherit).</summary>
        public int AreaRadiusAt(int tier)
        {
            // The latest authored override wins, not the largest, so a later tier can shrink the
            // area. With tier 1 overriding to 2 and tier 3 overriding to 1, the radius is 2 at
            // tier 2 and 1 at tier 3. Any negative override inherits, not only -1.
            int r = AreaRadius;
            for (int i = 0; i < tier && MasteryTiers != null && i < MasteryTiers.Length; i++)
                if (MasteryTiers[i] != null && MasteryTiers[i].AreaRadiusOverride >= 0) r = MasteryTiers[i].AreaRadiusOverride;
            return r;
        }

        /// <summary>The chain-jump count at a tier: the base jumps plus every tier's BonusChainJumps through it.</summary>
        public int ChainJumpsAt(int tier, int baseJumps)
        {
            int j = baseJumps;
            // Bonuses only add, with no multiplier. With base 3 and tier bonuses of 1 and 2, tier
            // 2 gives 6 jumps.
            for (int i = 0; i < tier && MasteryTiers != null && i < MasteryTiers.Length; i++)
                if (MasteryTiers[i] != null) j += MasteryTiers[i].BonusChainJumps;
            return j;
        }

        // ---- THE MASTERY VISUAL SELECTOR: each level's Visual / Animation / projectile, with mastery tiers overriding
        //      level 1. Consumers read THESE, not the raw fields. ----

        /// <summary>The newest tier ≤ level that OVERRIDES (all tier visual assets travel together when OverrideVisual is on).</summary>
        AbilityMasteryTier VisualTier(int tier)
        {
            // The last OverrideVisual tier at or below the given tier wins outright. Tiers without
            // the flag are skipped entirely, so their visual fields are never read.
            AbilityMasteryTier t = null;
            for (int i = 0; i < tier && MasteryTiers != null && i < MasteryTiers.Length; i++)
                if (MasteryTiers[i] != null && MasteryTiers[i].OverrideVisual) t = MasteryTiers[i];
            return t;
        }

        /// <summary>The Visual profile at a tier (null = default): level 1's, or the newest overriding tier's.</summary>
        public AbilityVisual VisualAt(int tier)
        {
            // Once a tier overrides, each *At accessor returns that tier's own field even when it
            // is null or zero. A tier with OverrideVisual on and no Visual yields null, which is
            // the default zap, not the base Visual.
            var t = VisualTier(tier);
            return t == null ? Visual : t.Visual;
        }
        public ProjectileSO ProjectileAt(int tier)
        {
            var t = VisualTier(tier);
            return t == null ? Projectile : t.Projectile;
        }
        public GameObject ProjectilePrefabAt(int tier)
        {
            var t = VisualTier(tier);
            return t == null ? ProjectilePrefab : t.ProjectilePrefab;
        }
        public Color VisualColorAt(int tier)
        {
            var t = VisualTier(tier);
            return t == null ? VisualColor : t.VisualColor;
        }
        public float ProjectileScaleAt(int tier)
        {
            var t = VisualTier(tier);
            return t == null ? ProjectileScale : t.ProjectileScale;
        }
        public float ProjectileSpinAt(int tier)
        {
            var t = VisualTier(tier);
            return t == null ? ProjectileSpin : t.ProjectileSpin;
        }
        public float DetonationRadiusAt(int tier)
        {
            var t = VisualTier(tier);
            // An overriding tier left at 0 means the prefab's own scale, even if the base
            // DetonationRadius was set.
            return t == null ? DetonationRadius : t.DetonationRadius;
        }
        public AbilityAnim AnimationAt(int tier)
        {
            var t = VisualTier(tier);
            return t == null ? Animation : t.Animation;
        }
        [Min(0f)] public int MemoryCost = 1;
        [Header("Targeting")]
        [Min(1f)] public int Range = 1;               // Manhattan max reach from the caster. 1 = adjacent; 2+ = ranged.
        /// <summary>
        /// This default matches AbilityMasteryTier's, so an overriding tier left untouched keeps
        /// the same colour.
        /// </summary>
        public Color VisualColor = new Color(1f, 0.25f, 0f);
        [Min(0f)] public float ProjectileScale = 0.4f;   // sprite/quad/VFX prefab local scale for the incoming projectile
        public float ProjectileSpin = 200f;        // degrees/sec of Z-spin applied to the projectile while it flies
        [Min(0.1f)] public float InitialVelocity = 8f;   // launch speed (LEVEL 1) — sets the real trajectory duration for
                                         // any projectile mode (None = straight tile path, Physics = arcing Rigidbody,
                                         // PhysicsSine = straight tile path nudged by a sine wobble)
        public bool IsBlockable = true;        // an adjacent ally can Dodge/Block for a hostile single-target effect (per-instance too)
    }

    /// <summary>One MASTERY STAGE for an ability (its affinity level 1…5): the changes it brings to effect/visual/
    /// animation. Damage scaling (BonusPower / PowerMultiplier), cumulative effects on the targeted unit (e.g. Burning, Stun) and the
    /// visual/animation override.</summary>
    [System.Serializable]
    public class AbilityMasteryTier
    {
        [Header("Added effects (cumulative — statuses / utility, e.g. Burning, Stun)")]
        // Same SerializeReference picker for mastery tiers — a tier can add a polymorphic effect shape.
        [SerializeReference] public AbilityEffect[] AddedEffects;
        [Header("Damage scaling (applied to base power, cumulative)")]
        public int BonusPower;
        public int BonusChainJumps;
        [Header("Visual / animation override (applied only when OverrideVisual is on)")]
        public bool OverrideVisual;
        public AbilityVisual Visual;
        public ProjectileSO Projectile;
        public GameObject ProjectilePrefab;
        public float DetonationRadius;
        public AbilityAnim Animation;
        /// <summary>
        /// The default 1 leaves power unchanged. PowerAt also treats zero or negative values as ×1.
        /// </summary>
        public float PowerMultiplier = 1f;                     // per-stage MULTIPLIER on the power, applied after the bonus
        [Header("Targeting override")]
        public int AreaRadiusOverride = -1;                    // -1 = inherit
        public Color VisualColor = new Color(1f, 0.25f, 0f);
        public float ProjectileScale = 0.4f;
        public float ProjectileSpin = 200f;
    }

    /// <summary>
    /// 1 op=1 mechanic: one effect = one state change. An ability's composition is a SERIES of these, applied in
    /// order on a successful resolution (see AbilityData.Effects). SERIALIZED REFERENCES: the Effects array is
    /// [SerializeReference], the inspector draws a type dropdown, every entry's foldout header shows its dropdown
    /// TYPE NAME, and the fields below only appear for the type you chose.
    /// </summary>
    [System.Serializable]
    public abstract class AbilityEffect
    {
    }

    /// <summary>DAMAGE effect of an ability's composition: a BASE Power, the element it strikes with, the stat its power
    /// scales with and the GUARD stat the defender decides on. 0 Power = no damage.</summary>
    [System.Serializable]
    public class DamageEffect : AbilityEffect
    {
        [Min(0f)] public int Power; // BASE Power on the ability itself.
        public ElementFlags Element;
        public CombatStat ScaleStat;
        public CombatStat GuardStat;                           // the stat the defender decides with — None = substance's own (warding/resilience)
        [Range(0f, 1f)] public float Lifesteal;      // fraction of the damage dealt returned to the caster as healing (0 = none)
        [Range(0f, 1f)] public float CritChance = 0.1f;            // base chance (0..1) this damage crits; ×2.0 on a crit. Rarity passives add up.
    }

    /// <summary>RESTORE health to the ability's target(s) (a tile-AoE heals everyone it covers). Power is the base
    /// restoration.</summary>
    [System.Serializable]
    public class HealEffect : AbilityEffect
    {
        [Min(0f)] public int Power;                    // BASE restoration — the one heal number
        [Range(0f, 1f)] public float CritChance;             // restoration ×2.0 on a crit
    }

    /// <summary>RESTORE to the ability's target(s) — same shape as HealEffect with a single base Power.</summary>
    [System.Serializable]
    public class LifegainEffect : AbilityEffect
    {
        [Min(0f)] public int Power;
    }

    /// <summary>APPLY a StatusEffectSO buff/debuff to the ability's target(s) for a number of combat
    /// TICKS — the composition's primary "status" mechanic.</summary>
    [System.Serializable]
    public class ApplyStatusEffect : AbilityEffect
    {
        public StatusEffectSO Status;                  // the status to apply
        [Min(0f)] public int Duration = 0;             // combat ticks
    }

    /// <summary>SIPHON: drain a portion of a unit's CURRENCY to the caster and/or expose their abilities.</summary>
    [System.Serializable]
    public class SiphonEffect : AbilityEffect
    {
        [Min(0f)] public int Currency = 50;          // currency moved from the target's wallet to the caster's.
        public bool RevealAbilities = true;    // also reveal the target's ability loadout.
    }

    /// <summary>CHAIN LIGHTNING: on hit, the spark JUMPS — to the nearest other hostile within JumpRange, up to
    /// Jumps more times — each jump weaker by Falloff.</summary>
    [System.Serializable]
    public class ChainLightningEffect : AbilityEffect
    {
        [Min(1f)] public int Jumps = 3;              // how many unit-to-unit jumps after the first.
        [Min(1f)] public int JumpRange = 3;          // manhattan range of each jump's candidate search.
        [Range(0.1f, 1f)] public float Falloff = 0.7f; // strength multiplier applied to each successive jump.
    }

    /// <summary>PUSH / PULL: move a unit up to Distance tiles; a unit or a wall in the way deals CollisionDamage
    /// of CollisionElement.</summary>
    [System.Serializable]
    public class ForcedMoveEffect : AbilityEffect
    {
        public ForcedMoveKind Kind;
        [Min(0f)] public int CollisionDamage;        // a unit and a wall both deal this on collision
        [Min(1f)] public int Distance = 1;              // max reach: target-to-chosen-tile cardinal distance.
        public ElementFlags CollisionElement = ElementFlags.Bludgeon; // resolved through defenses/reactions.
    }

    /// <summary>CLEANSE: strips up to Count statuses of the Sweep kind from each target, or the listed Statuses.</summary>
    [System.Serializable]
    public class RemoveStatusEffect : AbilityEffect
    {
        public CleanseFilter Sweep;                 // what this sweep strips.
        [Min(0f)] public int Count;                  // how many per member; 0 = all of the kind.
        public StatusEffectSO[] Statuses;      // non-empty: removes THESE statuses
    }

    /// <summary>The ONE stat a combat KIND draws on. Non-zero authored choice wins; None = the
    /// category default.</summary>
    public static class CombatStats
    {
        /// <summary>The stat an ability SCALES its Power with (attack / spell): the authored pick, else
        /// Strength for physical actives and Spellpower for spells.</summary>
        public static CombatStat ResolveAttack(CombatStat picked, AbilityCategory cat)
            => picked != CombatStat.Auto ? picked : (cat == AbilityCategory.Physical ? CombatStat.Strength : CombatStat.Spellpower);
        /// <summary>The stat the defender DECIDES with: the authored GUARD pick, else the substance's own
        /// (physical → Resilience, magic → Warding).</summary>
        public static CombatStat ResolveGuard(CombatStat picked, AbilityCategory cat)
            => picked != CombatStat.Auto ? picked : (cat == AbilityCategory.Physical ? CombatStat.Resilience : CombatStat.Warding);
    }
}
