using System.Collections;
using System.Collections.Generic;
using Phalanx.Combat;
using Phalanx.Core;
using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Drives a unit's Humanoid Animator + plays its visual jump hop. One per unit.
    ///
    /// The Animator is looked up on this GameObject or its children (the model
    /// child). Parameters are hashed below and only written when the controller
    /// actually declares them, so a missing parameter is a silent no-op.
    /// The melee attack clip follows the equipped weapon via a per-instance
    /// AnimatorOverrideController, which also alternates the weapon's two
    /// attack clips swing by swing.
    /// Nothing throws when the Animator, the Unit or the weapon set is missing.
    /// </summary>
    public class UnitAnimator : MonoBehaviour, IActionAnimator
    {
        [SerializeField] private float _deathAnimDuration = 2f;
        [SerializeField] private float _turnDuration = 0.5f;
        /// <summary>
        /// These durations only time this script's own bookkeeping (IsActing, impact delay,
        /// recovery). They are not read from the clips.
        /// </summary>
        [SerializeField] private float _attackAnimDuration = 1.2f;
        [SerializeField] private float _castAnimDuration = 2f;
        [SerializeField] private float _defendAnimDuration = 1f;
        // Fraction of the action animation's duration at which the impact
        // lands (see ActionImpactDelay).
        [SerializeField, Range(0f, 1f)] private float _impactFraction = 0.45f;

        /// <summary>
        /// Hashed once for all instances. Each hash is written only if it is present in
        /// _paramHashes.
        /// </summary>
        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int IsDeadId = Animator.StringToHash("IsDead");
        private static readonly int IsDownId = Animator.StringToHash("IsDown");
        private static readonly int ChargingId = Animator.StringToHash("IsCharging");
        private static readonly int ChannelingId = Animator.StringToHash("IsChanneling");
        private static readonly int ChannelingRayId = Animator.StringToHash("IsChannelingRay");
        private static readonly int StunnedId = Animator.StringToHash("IsStunned");
        private static readonly int AttackId = Animator.StringToHash("Attack");
        private static readonly int CastId = Animator.StringToHash("Cast");
        private static readonly int DefendId = Animator.StringToHash("Defend");
        private static readonly int HitId = Animator.StringToHash("Hit");
        private static readonly int BlockId = Animator.StringToHash("Block");
        private static readonly int ShoutId = Animator.StringToHash("Shout");
        private static readonly int JumpId = Animator.StringToHash("Jump");
        // May be absent on the controller — the checked calls make it a no-op then.
        private static readonly int IsFlyingId = Animator.StringToHash("IsFlying");
        private static readonly int VictoryId = Animator.StringToHash("Victory");
        private static readonly int DefeatId = Animator.StringToHash("Defeat");
        private static readonly int TurnLeftId = Animator.StringToHash("TurnLeft");
        private static readonly int TurnRightId = Animator.StringToHash("TurnRight");

        // The Animator the controller sits on — usually on the model child,
        // not the script's own GameObject.
        private Animator _animator;
        /// <summary>
        /// Kept so ApplyWeaponAttack can put the unmodified controller back before building a new
        /// override.
        /// </summary>
        private RuntimeAnimatorController _baseController;
        // Per-instance weapon swap: an instance-owned AnimatorOverrideController
        // so clones never modify the shared controller asset. Also holds the
        // equipped weapon's alternating attack pair, re-applied before every swing.
        private AnimatorOverrideController _weaponOverride;
        private AnimationClip _atkKey;
        private AnimationClip _atkPrimary;
        private AnimationClip _atkAlt;
        private bool _atkAltNext;

        // Set by SetFlying; keeps IsFlying raised across later Drive calls.
        private bool _flyingOverride;

        private Unit _unitBacking;
        private UnitAnimationState _current;
        // State the unit was in when a hit landed, so the Hit clip can return
        // to it.
        private UnitAnimationState _preHit;
        // Attacking / Casting / Defend: the unit faces its target while
        // acting, so without this it stays rotated toward that target afterwards.
        // Snapshotted when the animation starts, restored when it resolves.
        private Facing _actionFacing;
        private Coroutine _hitRecovery;
        private Coroutine _turnRecovery;
        // End time of the current action animation (see IsActing).
        private float _actionCompleteTime;
        private bool _warnedNoUnit;

        // The hashed controller parameters, for checked calls only.
        private readonly HashSet<int> _paramHashes = new HashSet<int>();

        // Lazy: resolved and cached on first use. Unity-null-aware.
        private Unit Owner => _unitBacking != null ? _unitBacking : (_unitBacking = GetComponent<Unit>());

        public UnitAnimationState Current => _current;
        // Not mid-hit, mid-block or down.
        public bool IsSettled => _current != UnitAnimationState.Hit &&
                                 _current != UnitAnimationState.Blocking &&
                                 _current != UnitAnimationState.Down;

        // True from the action animation start until _actionCompleteTime.
        public bool IsActing
        {
            get
            {
                switch (_current)
                {
                    case UnitAnimationState.Attacking:
                    case UnitAnimationState.Casting:
                    case UnitAnimationState.Defending:
                    case UnitAnimationState.Shouting:
                        return Time.time < _actionCompleteTime;
                    default:
                        return false;
                }
            }
        }

        public float ActionImpactDelay
        {
            get
            {
                // Delay into the current action animation at which its impact
                // lands — see IActionAnimator.
                float clipDuration;
                switch (_current)
                {
                    case UnitAnimationState.Casting:
                        clipDuration = _castAnimDuration;
                        break;
                    case UnitAnimationState.Defending:
                        clipDuration = _defendAnimDuration;
                        break;
                    case UnitAnimationState.Shouting:
                        clipDuration = _castAnimDuration;
                        break;
                    default:
                        clipDuration = _attackAnimDuration;
                        break;
                }
                // Example with the defaults: an attack gives 1.2 × 0.45 = 0.54 s, and a cast or
                // shout gives 2 × 0.45 = 0.9 s. An impact fraction of 0 is floored to 0.1 s. Any
                // non-action state falls into the attack case.
                return Mathf.Max(0.1f, clipDuration * _impactFraction);
            }
        }

        private void Awake()
        {
            // The Animator lives on the model child.
            _animator = GetComponentInChildren<Animator>();
            if (_animator != null)
            {
                _baseController = _animator.runtimeAnimatorController;
                // Parameters are read once here. The override controller built later swaps clips
                // only, so this set stays valid afterwards.
                foreach (var param in _animator.parameters)
                    _paramHashes.Add(param.nameHash);
            }
        }
        private void OnEnable()
        {
            // Every subscription here is matched in OnDisable, so a disabled unit receives no
            // events.
            EventBus.Subscribe<AbilityAnnouncingEvent>(OnAnnouncing);
            EventBus.Subscribe<AbilityResolvedEvent>(OnResolved);
            EventBus.Subscribe<ChargeCommittedEvent>(OnChargeCommitted);
            EventBus.Subscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Subscribe<UnitDiedEvent>(OnDied);
            EventBus.Subscribe<UnitDownedEvent>(OnDowned);
            EventBus.Subscribe<UnitRecoveredEvent>(OnRecovered);
            EventBus.Subscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<AbilityAnnouncingEvent>(OnAnnouncing);
            EventBus.Unsubscribe<AbilityResolvedEvent>(OnResolved);
            EventBus.Unsubscribe<ChargeCommittedEvent>(OnChargeCommitted);
            EventBus.Unsubscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Unsubscribe<UnitDiedEvent>(OnDied);
            EventBus.Unsubscribe<UnitDownedEvent>(OnDowned);
            EventBus.Unsubscribe<UnitRecoveredEvent>(OnRecovered);
            EventBus.Unsubscribe<BattleStartedEvent>(OnBattleStarted);
            EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);
        }

        private void LateUpdate()
        {
            RefreshIdle();
        }

        /// <summary>From an idle-type state, re-picks Stunned, ChargingIdle or Idle from the unit's status.</summary>
        public void RefreshIdle()
        {
            // ActiveIdle, actions, Hit, Down and the other states are left alone. Only these three
            // idle-type states are re-picked each frame.
            if (_current != UnitAnimationState.Idle && _current != UnitAnimationState.ChargingIdle &&
                _current != UnitAnimationState.Stunned)
                return;

            if (Owner == null)
            {
                if (!_warnedNoUnit)
                {
                    _warnedNoUnit = true;
                    // This warns once per instance, even though LateUpdate keeps calling
                    // RefreshIdle.
                    Debug.LogWarning(
                        $"[UnitAnimator] No Unit on '{name}'. UnitAnimator must be on the SAME GameObject as Unit " +
                        "(the Animator component lives on the model child, not this script).", this);
                }
                return;
            }

            // Priority order is stun, then charging, then plain idle. Because SetState ignores an
            // unchanged state, running this every frame does not refire anything.
            if (Owner.State.StatusEffects.PreventsAction)
                SetState(UnitAnimationState.Stunned);
            else if (ActionSystem.Instance != null && ActionSystem.Instance.IsCharging(Owner))
                SetState(UnitAnimationState.ChargingIdle);
            else
                SetState(UnitAnimationState.Idle);
        }

        // ----------------------------------------------------------- events

        private void OnAnnouncing(AbilityAnnouncingEvent evt)
        {
            // These events reach every unit, so each handler filters for its own unit.
            if (evt.Caster != Owner)
                return;

            // Remember the facing so OnResolved can restore it.
            _actionFacing = Owner.State.Position.Facing;
            if (evt.Ability != null && evt.Ability.IsBeneficialTargeting)
            {
                // Heals/buffs: face the nearest living enemy — the target may
                // be an ally or the caster itself.
                FaceNearestEnemy();
            }
            else
            {
                // Hostile action: face the announced impact point.
                Owner.FaceToward(evt.ImpactPoint);
            }

            UnitAnimationState next = AnimStateFor(evt.Ability);
            // Pick the weapon's next attack clip BEFORE the state drive fires
            // the Attack trigger. Strictly Attacking only: Cast/Defend/Shout
            // never touch attack clips.
            if (next == UnitAnimationState.Attacking)
                AdvanceAttackVariant();
            SetState(next);
        }

        // Caster animation state by ability record — single source of truth
        // for each action's clip. No ability counts as a hostile action.
        private UnitAnimationState AnimStateFor(AbilityData ability)
        {
            switch (ability?.Animation)
            {
                case AbilityAnim.Attack:  return UnitAnimationState.Attacking;
                case AbilityAnim.Cast:    return UnitAnimationState.Casting;
                case AbilityAnim.Defend:  return UnitAnimationState.Defending;
                case AbilityAnim.Shout:   return UnitAnimationState.Shouting;
                // An explicit None means NO caster clip: keep the current
                // visual state.
                case AbilityAnim.None:    return _current;
                // A null ability counts as hostile and plays Attacking. A non-null ability whose
                // Animation value is not listed above plays Casting if it targets beneficially.
                default:                  return ability == null || !ability.IsBeneficialTargeting
                                              ? UnitAnimationState.Attacking
                                              : UnitAnimationState.Casting;
            }
        }

        // Orients a beneficial action toward the nearest LIVING ENEMY, even
        // when the target is an ally or the caster itself.
        private void FaceNearestEnemy()
        {
            TurnManager tm = TurnManager.Instance;
            if (tm == null || Owner == null)
                return;

            Unit nearest = null;
            float best = float.MaxValue;
            foreach (Unit candidate in tm.Units)
            {
                if (candidate == null || candidate == Owner || !candidate.IsAlive)
                    continue;
                if (candidate.Faction == Owner.Faction)
                    continue;

                // Squared distance ranks candidates the same way as true distance. On a tie, the
                // earlier unit in tm.Units is kept.
                float d = (candidate.transform.position - Owner.transform.position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = candidate;
                }
            }

            // With no living enemy, the facing is left as it was.
            if (nearest != null)
                Owner.FaceToward(nearest.transform.position);
        }

        private void OnResolved(AbilityResolvedEvent evt)
        {
            if (evt.Caster != Owner)
                return;

            // Restore the caster's pre-action facing, then choose the
            // lingering idle variant.
            Owner.SetFacing(_actionFacing);
            // ActiveIdle is not one of RefreshIdle's idle-type states, so it persists until
            // another event or call changes the state.
            SetState(UnitAnimationState.ActiveIdle);
        }

        // A committed charge holds the caster in the charging idle.
        private void OnChargeCommitted(ChargeCommittedEvent evt)
        {
            if (evt.Caster != Owner)
                return;

            SetState(UnitAnimationState.ChargingIdle);
        }

        private void OnDamaged(UnitDamagedEvent evt)
        {
            if (evt.Target != Owner)
                return;

            // Never overlap death or a stun: a Hit here would pull the body
            // up mid-collapse.
            if (_current == UnitAnimationState.Down ||
                _current == UnitAnimationState.Dead ||
                _current == UnitAnimationState.Stunned)
                return;
            if (Owner != null)
            {
                // The unit's state may already be down or disabled while this
                // damage is still being shown — suppress the Hit clip then.
                if (Owner.State.Resources.IsDown || Owner.State.StatusEffects.PreventsAction)
                    return;
            }

            // Capture the pre-hit state BEFORE SetState(Hit) overwrites
            // _current, so RecoverFromHit can return to it. A hit landing
            // during a hit or block keeps the state from before the first.
            if (_current != UnitAnimationState.Hit && _current != UnitAnimationState.Blocking)
                _preHit = _current;
            // Each new hit restarts the 0.3 s recovery window rather than stacking a second
            // coroutine.
            if (_hitRecovery != null)
                StopCoroutine(_hitRecovery);

            // With a blocked hit but no Source, the Block clip still plays and the facing is left
            // unchanged.
            if (evt.WasBlocked && evt.Source != null)
            {
                // A blocking unit turns to face the attacker.
                Owner.FaceToward(evt.Source.transform.position);
            }

            SetState(evt.WasBlocked ? UnitAnimationState.Blocking : UnitAnimationState.Hit);
            // The handle is kept so a later hit, a death or a downing can cancel this recovery.
            _hitRecovery = StartCoroutine(RecoverFromHit());
        }

        private void OnBattleStarted(BattleStartedEvent evt)
        {
            // Applied once per battle, then the current state is re-driven.
            ApplyWeaponAttack();
            // Drive is called directly because SetState would ignore the unchanged state. This
            // writes the parameters again after the controller may have been swapped.
            Drive(_current);
        }

        // ------------------------------------------------------- weapon clip

        // Per-instance AnimatorOverrideController: the Attack clip follows
        // the unit's equipped weapon; bare-hand units keep the controller's
        // base clip untouched. Any gap (no WeaponAnimSet resource, unset
        // default clip, controller missing the key clip) changes nothing
        // and never throws.
        private void ApplyWeaponAttack()
        {
            // Reset FIRST so a re-run whose weapon cannot map falls back to
            // the controller base clip, not a stale override.
            if (_weaponOverride != null)
                _animator.runtimeAnimatorController = _baseController;
            _weaponOverride = null;
            _atkKey = _atkPrimary = _atkAlt = null;

            if (_animator == null || _baseController == null || Owner == null || Owner.State == null)
                return;

            // This is loaded again at every battle start. A missing asset or default clip leaves
            // the base clip in place.
            WeaponAnimSet set = Resources.Load<WeaponAnimSet>(WeaponAnimSet.ResourcePath);
            if (set == null || set.DefaultAttack == null)
                return;

            WeaponAnimClass weaponClass = Owner.State.Equipment.WeaponAnim;
            AnimationClip mapped = set.AttackFor(weaponClass) ?? set.DefaultAttack;
            AnimationClip mappedAlt = set.AttackAltFor(weaponClass);
            // A class that maps to the default clip and has no alternate leaves the base
            // controller as it is.
            if (mapped == set.DefaultAttack && mappedAlt == null)
                return;   // bare-hand fallback = base clip = nothing to apply

            // The key clip must be one the controller actually carries.
            bool found = false;
            // The override indexer is keyed by the default clip, so the swap only works if the
            // base controller actually contains that clip.
            foreach (AnimationClip c in _baseController.animationClips)
            {
                if (c == set.DefaultAttack) { found = true; break; }
            }
            if (!found)
                return;

            // Remember the primary & alternate clip for the equipped class —
            // start at the primary; AdvanceAttackVariant toggles BEFORE each swing.
            _atkKey = set.DefaultAttack;
            _atkPrimary = mapped;
            _atkAlt = mappedAlt;
            // The first AdvanceAttackVariant applies the primary clip and then flips the flag, so
            // swings go primary, alternate, primary, and so on.
            _atkAltNext = false;

            _weaponOverride = new AnimatorOverrideController(_baseController);
            _weaponOverride[_atkKey] = mapped;
            _animator.runtimeAnimatorController = _weaponOverride;
        }

        // Called from OnAnnouncing BEFORE SetState(Attacking), so the Attack
        // trigger plays the newly chosen clip. No-op without an alternate
        // clip (bare hands, no WeaponAnimSet, or no alternate in the set).
        private void AdvanceAttackVariant()
        {
            // Without an alternate clip, the override keeps the mapped clip that ApplyWeaponAttack
            // assigned, so every swing plays that clip.
            if (_weaponOverride == null || _atkAlt == null || _atkKey == null)
                return;
            _weaponOverride[_atkKey] = _atkAltNext ? _atkAlt : _atkPrimary;
            _atkAltNext = !_atkAltNext;
        }

        private void OnBattleEnded(BattleEndedEvent evt)
        {
            // A unit already down/dead keeps that clip; with no Unit there is
            // no side to cheer or mourn.
            if (_current == UnitAnimationState.Down || _current == UnitAnimationState.Dead || Owner == null)
                return;

            // == is left-associative, so this reads (Result == Victory) == (Faction == Player). A
            // player unit cheers on Victory; every non-player unit cheers on any other result and
            // mourns on Victory.
            bool isVictor = evt.Result == BattleResult.Victory == (Owner.Faction == Faction.Player);
            SetState(isVictor ? UnitAnimationState.Victory : UnitAnimationState.Defeat);
        }

        private void OnDied(UnitDiedEvent evt)
        {
            // A body already settled down stays as it lies.
            if (evt.Unit != Owner || _current == UnitAnimationState.Dead)
                return;

            // Death overrides a still-running hit reaction.
            if (_hitRecovery != null)
            {
                StopCoroutine(_hitRecovery);
                _hitRecovery = null;
            }

            SetState(UnitAnimationState.Down);
            StartCoroutine(SettleIntoDead());
        }

        // Downed units play the same Down clip and settle like the dead.
        private void OnDowned(UnitDownedEvent evt)
        {
            if (evt.Unit != Owner)
                return;

            if (_hitRecovery != null)
            {
                StopCoroutine(_hitRecovery);
                _hitRecovery = null;
            }

            SetState(UnitAnimationState.Down);
            StartCoroutine(SettleIntoDead());
        }

        private void OnRecovered(UnitRecoveredEvent evt)
        {
            if (evt.Unit != Owner)
                return;

            // Drive puts the speed back to 1 and clears IsDown and IsDead, so a body frozen by
            // SettleIntoDead starts playing again.
            SetState(UnitAnimationState.ActiveIdle);
        }

        private IEnumerator RecoverFromTurn()
        {
            yield return new WaitForSeconds(_turnDuration);
            // Some other state set during the turn wins, and this recovery then changes nothing.
            if (_current == UnitAnimationState.LeftTurn || _current == UnitAnimationState.RightTurn)
            {
                // Don't clobber a Charging state if a cast started mid-turn.
                UnitAnimationState next = ActionSystem.Instance != null &&
                                          ActionSystem.Instance.IsCharging(Owner)
                    ? UnitAnimationState.ChargingIdle
                    : UnitAnimationState.Idle;
                SetState(next);
            }
            _turnRecovery = null;
        }

        private IEnumerator RecoverFromHit()
        {
            // The hit and block hold time is fixed here and is not serialized, unlike the other
            // durations.
            yield return new WaitForSeconds(0.3f);

            if (_current == UnitAnimationState.Hit || _current == UnitAnimationState.Blocking)
            {
                // An action the hit cut into takes its state back without
                // replaying its clip or restarting its end time.
                if (_preHit == UnitAnimationState.Attacking || _preHit == UnitAnimationState.Casting ||
                    _preHit == UnitAnimationState.Defending || _preHit == UnitAnimationState.Shouting)
                    _current = _preHit;
                else
                    SetState(_preHit);
            }

            // If the pre-hit state was idle-type, this re-picks Stunned, ChargingIdle or Idle
            // straight away from the current status.
            RefreshIdle();
            _hitRecovery = null;
        }

        // Once the Down clip has played out, pin its last frame
        // (Animator.speed = 0) and switch to Dead.
        private IEnumerator SettleIntoDead()
        {
            // Without an Animator, the only cue is time: after the death duration, Down becomes
            // Dead if nothing else intervened.
            if (_animator == null)
            {
                yield return new WaitForSeconds(_deathAnimDuration);
                if (_current == UnitAnimationState.Down)
                    SetState(UnitAnimationState.Dead);
                yield break;
            }

            // The Down clip isn't active yet — wait until the layer leaves
            // the state it was in when Down was driven (or the deadline passes).
            Animator animator = _animator;
            // This snapshot of layer 0 is the state that was playing when Down was driven.
            AnimatorStateInfo currentInfo = animator.GetCurrentAnimatorStateInfo(0);
            int preHash = currentInfo.fullPathHash;
            // With the default durations, this gives 2 + 5 = 7 seconds from now. Both waiting
            // loops share the same deadline.
            float timeout = Time.time + _deathAnimDuration + 5f;
            // Parameters written by Drive only take effect on the Animator's next update, so wait
            // one frame before comparing against the pre-Down state hash.
            yield return null;
            // Leaving Down while waiting (for example through OnRecovered) ends both loops. The
            // check below then skips the freeze, so the speed is never touched.
            while (_current == UnitAnimationState.Down
                   && Time.time < timeout
                   && animator.GetCurrentAnimatorStateInfo(0).fullPathHash == preHash)
                yield return null;

            // Now wait until the Down clip plays out (normalizedTime near 1).
            // A looping clip may never settle there, so the deadline still applies.
            while (_current == UnitAnimationState.Down && Time.time < timeout)
            {
                AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
                // A transition still blending into Down could report a late normalizedTime from
                // the outgoing state, which is why it is excluded here.
                bool frozenOnLastFrame = !animator.IsInTransition(0) && stateInfo.normalizedTime >= 0.98f;
                if (frozenOnLastFrame)
                    break;

                yield return null;
            }

            if (_current == UnitAnimationState.Down)
            {
                // Hold the last frame; Drive leaves the speed at 0 for Dead.
                animator.speed = 0f;
                SetState(UnitAnimationState.Dead);
            }
        }

        /// <summary>
        /// Plays the jump hop via the controller's "Jump" trigger. The clip
        /// plays at its native length; JumpHandler issues its own pacing delays.
        /// </summary>
        public void PlayJump()
        {
            // The hop animation owns the body — park the state machine at
            // Jumping so RefreshIdle can't pull the clip out from under it.
            _current = UnitAnimationState.Jumping;
            Drive(UnitAnimationState.Jumping);
        }

        /// <summary>
        /// Raises or clears the "IsFlying" flag; it also stays raised while the
        /// unit is airborne. Called by JumpHandler.
        /// </summary>
        public void SetFlying(bool on)
        {
            _flyingOverride = on;
            // Clearing the override still leaves IsFlying raised while the unit is airborne.
            TrySetBool(IsFlyingId, on || (Owner != null && Owner.IsAirborne));
        }

        // ------------------------------------------------------------- core

        public void SetState(UnitAnimationState next)
        {
            // Re-entering the current state fires no trigger and does not reset
            // _actionCompleteTime. Only a direct Drive call forces a replay.
            if (_current == next)
                return;

            _current = next;
            Drive(next);

            if (next == UnitAnimationState.LeftTurn || next == UnitAnimationState.RightTurn)
            {
                // A new turn restarts the timer, so only the latest turn's recovery fires.
                if (_turnRecovery != null)
                    StopCoroutine(_turnRecovery);
                _turnRecovery = StartCoroutine(RecoverFromTurn());
            }
        }

        private void Drive(UnitAnimationState state)
        {
            if (_animator == null)
                return;

            // Any state but Dead plays at normal speed (SettleIntoDead pins
            // the Down clip's last frame with speed 0).
            if (state != UnitAnimationState.Dead)
                _animator.speed = 1f;

            // Speed is written as either 0 or 1; Moving is the only state that counts as moving.
            TrySetFloat(SpeedId, state == UnitAnimationState.Moving ? 1f : 0f);
            TrySetBool(IsFlyingId, _flyingOverride || (Owner != null && Owner.IsAirborne));
            TrySetBool(ChargingId, state == UnitAnimationState.ChargingIdle);
            // ChargingIdle raises IsChanneling too, alongside IsCharging.
            TrySetBool(ChannelingId, state == UnitAnimationState.Channeling ||
                                     state == UnitAnimationState.ChannelingRay ||
                                     state == UnitAnimationState.ChargingIdle);
            TrySetBool(ChannelingRayId, state == UnitAnimationState.ChannelingRay);
            TrySetBool(StunnedId, state == UnitAnimationState.Stunned);
            TrySetBool(IsDownId, state == UnitAnimationState.Down);
            // IsDead is raised in Down as well, so it stays raised across the Down-to-Dead switch.
            TrySetBool(IsDeadId, state == UnitAnimationState.Down || state == UnitAnimationState.Dead);

            // States without a case here (Idle, ActiveIdle, Moving, ChargingIdle and others) are
            // shown purely through the bools above.
            switch (state)
            {
                case UnitAnimationState.Attacking:
                    TrySetTrigger(AttackId);
                    // Only the four action states set an end time, which matches the states
                    // IsActing checks.
                    _actionCompleteTime = Time.time + _attackAnimDuration;
                    break;
                case UnitAnimationState.Casting:
                    TrySetTrigger(CastId);
                    _actionCompleteTime = Time.time + _castAnimDuration;
                    break;
                case UnitAnimationState.Defending:
                    TrySetTrigger(DefendId);
                    _actionCompleteTime = Time.time + _defendAnimDuration;
                    break;
                case UnitAnimationState.Shouting:
                    TrySetTrigger(ShoutId);
                    _actionCompleteTime = Time.time + _castAnimDuration;
                    break;
                case UnitAnimationState.Jumping:
                    TrySetTrigger(JumpId);
                    break;
                case UnitAnimationState.Blocking:
                    TrySetTrigger(BlockId);
                    break;
                case UnitAnimationState.Hit:
                    TrySetTrigger(HitId);
                    break;
                case UnitAnimationState.Victory:
                    TrySetTrigger(VictoryId);
                    break;
                case UnitAnimationState.Defeat:
                    TrySetTrigger(DefeatId);
                    break;
                case UnitAnimationState.LeftTurn:
                    TrySetTrigger(TurnLeftId);
                    break;
                case UnitAnimationState.RightTurn:
                    TrySetTrigger(TurnRightId);
                    break;
            }
        }

        private void TrySetFloat(int hash, float value)
        {
            // When there is no Animator, the set is empty, so these helpers never dereference a
            // null _animator, for example when SetFlying is called.
            if (_paramHashes.Contains(hash))
                _animator.SetFloat(hash, value);
        }

        private void TrySetBool(int hash, bool value)
        {
            if (_paramHashes.Contains(hash))
                _animator.SetBool(hash, value);
        }

        private void TrySetTrigger(int hash)
        {
            if (_paramHashes.Contains(hash))
                _animator.SetTrigger(hash);
        }
    }
}
