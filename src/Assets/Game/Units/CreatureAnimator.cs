using UnityEngine;
using Phalanx.Combat;
using Phalanx.Core;

namespace Phalanx.Units
{
    /// <summary>
    /// Deterministic "fake" 3D-model animation for a combat unit's render root. Procedural and
    /// code-driven — no Animator, no curve assets — so it works on ANY prefab. Drives the BODY child (the
    /// collider stays on the root) with layered, ADDITIVE pose offsets:
    ///   • Idle: a continuous low-frequency bob + slow side-to-side sway;
    ///   • Move: a faster trot — vertical bounce per step + a forward body pitch while the unit moves;
    ///   • Attack: a one-shot lean-forward lunge when the unit announces an ability;
    ///   • Hit: a brief back-knock + flinch when the unit takes damage, decaying to rest;
    ///   • Death: when downed or killed it topples SIDEWAYS and sinks a little, until it recovers.
    /// Self-subscribes to the global bus. If no _body is assigned, animates the first child renderer or the whole
    /// root. Offsets are in the body's local space, divided by the root's Y scale.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class CreatureAnimator : MonoBehaviour, IActionAnimator
    {
        [Header("Body (auto-found if empty)")]
        [SerializeField] private Transform _body;

        [Header("Idle")]
        [SerializeField] private float _idleSpeed = 1.8f;      // radians per second (≈3.5 s per cycle)
        [SerializeField] private float _idleBob = 0.03f;       // gentle vertical float
        [SerializeField] private float _idleSway = 1.5f;       // gentle side-to-side drift in degrees
    
        [Header("Move (trot)")]
        [SerializeField] private float _moveBobFreq = 4.5f;    // hops per second
        [SerializeField] private float _moveBob = 0.08f;       // vertical bounce per step
        [SerializeField] private float _movePitch = 3f;        // forward lean (degrees) riding the gait
    
        [Header("Attack lunge")]
        [SerializeField] private float _attackDuration = 0.42f;
        [SerializeField] private float _attackLunge = 0.45f;   // forward push (local z) at the hit peak
        [SerializeField] private float _attackPitch = 12f;     // forward dip (degrees) at the hit peak
    
        [Header("Hit recoil")]
        [SerializeField] private float _hitRecover = 5.5f;     // recovery rate per second (fades over ~0.18 s)
        [SerializeField] private float _hitKnock = 0.18f;      // backward knock (local z) at full strength
        [SerializeField] private float _hitFlinch = 6f;        // backward pitch (degrees) at full strength
    
        [Header("Death (topple)")]        // SIDEWAYS topple
        [SerializeField] private float _deathDuration = 0.9f;
        [SerializeField] private float _deathRoll = 80f;        // max Z-roll (degrees) → clearly sideways, readable as defeated
        [SerializeField] private float _deathSink = 0.15f;     // settles a little lower as it topples

        float _attackT = -1f;   // -1 = idle, else counting up to _attackDuration
        float _deathT = -1f;    // -1 = alive, else counting up to _deathDuration (death animation in progress)
        // Compensate for the root's scale so offsets land in unscaled units.
        float _invScaleY = 1f;

        Unit _unit;
        Vector3 _basePos;
        Quaternion _baseRot;
        float _phase;
        float _hit;     // hit recoil strength: 1 on a hit, decaying to 0
        bool _dead;

        // IActionAnimator: true while the attack lunge plays.
        public bool IsActing => _attackT >= 0f;
        // Gate settle includes the active death animation — a downed unit holds the turn until it finishes toppling.
        public bool IsSettled => _hit <= 0.05f && (!_dead || _deathT >= _deathDuration);
        /// <summary>Where in the lunge the ability actually goes off — the lunge's peak.</summary>
        public float ActionImpactDelay => _attackDuration * 0.5f;

        void Awake()
        {
            _unit = GetComponent<Unit>();
            if (_body == null)
            {
                var r = GetComponentInChildren<Renderer>();
                // With no renderer the root itself animates. The base pose is captured after this
                // choice, so offsets build on the chosen body's authored pose.
                _body = r != null ? r.transform : transform;
            }
            _basePos = _body.localPosition;
            _baseRot = _body.localRotation;
            // This keeps offsets constant in world units: with a root Y scale of 2, a 0.08 bounce
            // is applied as 0.04 locally. The forward lunge is divided by the Y scale as well.
            _invScaleY = 1f / Mathf.Max(0.0001f, transform.localScale.y);
        }

        void OnEnable()
        {
            // The bus is global, so every handler below filters on its own unit. Unsubscribing in
            // OnDisable stops a disabled or destroyed animator from receiving events.
            EventBus.Subscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Subscribe<UnitDiedEvent>(OnDied);
            EventBus.Subscribe<UnitDownedEvent>(OnDowned);
            EventBus.Subscribe<UnitRecoveredEvent>(OnRecovered);
            EventBus.Subscribe<AbilityAnnouncingEvent>(OnAnnouncing);
        }

        void OnDisable()
        {
            EventBus.Unsubscribe<UnitDamagedEvent>(OnDamaged);
            EventBus.Unsubscribe<UnitDiedEvent>(OnDied);
            EventBus.Unsubscribe<UnitDownedEvent>(OnDowned);
            EventBus.Unsubscribe<UnitRecoveredEvent>(OnRecovered);
            EventBus.Unsubscribe<AbilityAnnouncingEvent>(OnAnnouncing);
        }

        void OnDamaged(UnitDamagedEvent e)
        {
            // A new hit resets recoil to full strength rather than stacking. Hits on a toppled
            // body are ignored.
            if (e.Target == _unit && !_dead) _hit = 1f;
        }

        void OnDied(UnitDiedEvent e)
        {
            if (e.Unit == _unit && !_dead) { _dead = true; _deathT = 0f; }   // a downed body is already toppled
        }

        void OnDowned(UnitDownedEvent e)
        {
            // Unlike OnDied, being downed restarts the topple even if the body is already down.
            if (e.Unit == _unit) { _dead = true; _deathT = 0f; }
        }

        void OnRecovered(UnitRecoveredEvent e)
        {
            // The next LateUpdate rebuilds the live pose from base, so the roll and sink vanish at
            // once instead of easing back.
            if (e.Unit == _unit) { _dead = false; _deathT = -1f; }
        }

        void OnAnnouncing(AbilityAnnouncingEvent e)
        {
            if (e.Caster == _unit && !_dead) _attackT = 0f;
        }

        void LateUpdate()
        {
            if (_body == null) return;
            float dt = Time.deltaTime;

            if (_dead)
            {
                _hit = 0f; _attackT = -1f;   // a toppling body drops any recoil or lunge
                _deathT += dt;
                float t = Mathf.Clamp01(_deathT / Mathf.Max(0.01f, _deathDuration));
                // Example: at t = 0.5 eased is 0.75, so with the default 80° the body has rolled
                // 60°. Once t clamps at 1 it holds the full roll and sink, and IsSettled passes.
                float eased = 1f - (1f - t) * (1f - t);   // ease-out
                _body.localRotation = _baseRot * Quaternion.Euler(0f, 0f, _deathRoll * eased);
                _body.localPosition = _basePos + Vector3.down * (_deathSink * eased * _invScaleY);
                return;
            }

            float bob = 0f, pitch = 0f, sway = 0f, lunge = 0f;
            if (_unit.IsMoving)
            {
                // Scaling by π gives |sin| (period π) one hop per 1/_moveBobFreq seconds, so 4.5
                // means 4.5 hops per second. Pitch uses plain sin, so it leans forward then back
                // across each pair of hops.
                _phase += dt * _moveBobFreq * Mathf.PI;
                bob = Mathf.Abs(Mathf.Sin(_phase)) * _moveBob;
                pitch = Mathf.Sin(_phase) * _movePitch;
            }
            else
            {
                // At 1.8 rad/s one bob takes about 3.5 s, and the sway at half phase about 7 s.
                // _phase is shared with the trot and never reset.
                _phase += dt * _idleSpeed;
                bob = Mathf.Sin(_phase) * _idleBob;
                sway = Mathf.Sin(_phase * 0.5f) * _idleSway;
            }

            if (_attackT >= 0f)
            {
                _attackT += dt;
                if (_attackT >= _attackDuration) _attackT = -1f;
                else
                {
                    // k rises from 0 to 1 at half the duration and falls back to 0. With defaults
                    // the peak is at 0.21 s, matching ActionImpactDelay.
                    float k = Mathf.Sin(_attackT / _attackDuration * Mathf.PI);
                    lunge += k * _attackLunge;
                    pitch += k * _attackPitch;
                }
            }

            if (_hit > 0f)
            {
                // Recoil decays linearly: at 5.5 per second it is gone after about 0.18 s.
                // IsSettled passes once it falls to 0.05, about 0.17 s after the hit.
                _hit = Mathf.Max(0f, _hit - dt * _hitRecover);
                // The knock is subtracted so recoil pushes backward against any lunge playing at
                // the same time.
                lunge -= _hit * _hitKnock;
                pitch -= _hit * _hitFlinch;
            }

            // The pose is rebuilt from the captured base every frame rather than accumulated, so
            // offsets never drift.
            _body.localPosition = _basePos + Vector3.up * (bob * _invScaleY) + Vector3.forward * (lunge * _invScaleY);
            _body.localRotation = _baseRot * Quaternion.Euler(pitch, 0f, sway);
        }
    }
}
