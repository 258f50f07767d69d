using Phalanx.Combat;
using Phalanx.Core;
using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Alive juice for the placeholder slime (or any unit sprite): idle breathing, a hop while moving,
    /// a hit recoil, an attack lunge, and a death collapse. It ONLY drives the body's local position and scale.
    /// Simple scale math (no DOTween) so it behaves identically whether DOTween is installed or not.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class SlimeAnimator : MonoBehaviour, IActionAnimator
    {
        [Header("Body (auto-found if empty)")]
        [SerializeField] Transform _body;

        [Header("Idle breathe")]
        [SerializeField] float _idleSpeed = 2.2f;
        [SerializeField] float _idleSquash = 0.05f;

        [Header("Hop (while moving)")]
        [SerializeField] float _hopFreq = 3f;
        [SerializeField] float _hopHeight = 0.3f;
        [SerializeField] float _hopStretch = 0.22f;

        [Header("Hit recoil")]
        [SerializeField] float _hitSquash = 0.35f;
        [SerializeField] float _hitRecover = 5f;

        [Header("Attack pulse")]
        [SerializeField] float _attackDuration = 0.45f;
        [SerializeField] float _attackLunge = 0.35f;

        [Header("Death (collapse into a puddle)")]
        [SerializeField] float _deathDuration = 0.8f;
        [SerializeField] float _deathFlatten = 0.15f;
        [SerializeField] float _deathSpread = 1.35f;

        // Attack-impact sync (IActionAnimator) — combat waits for the swing's apex.
        float _attackT = -1f;
        public bool IsActing => _attackT >= 0f;
        public bool IsSettled => _hit <= 0.05f && !(_dead && _deathT < _deathDuration);
        public float ActionImpactDelay => _attackDuration * 0.5f;

        Unit _unit;
        Vector3 _baseScale;   // captured ONCE (hit/death re-derive from it, so no decay drift)
        Vector3 _basePos;     // captured ONCE for the ground anchor
        float _phase;
        float _hit;           // 0..1 normalized recoil intensity
        float _deathT = -1f;
        bool _dead;

        // Ground anchor: the body's bottom sits `_pivotToBottom * f` relative to the body pivot. Squashing and
        // spreading scale the whole body about its pivot, so the y position is offset by that distance to keep
        // the base glued to the tile.
        bool _grounded;
        float _pivotToBottom;
        float _invScaleY = 1f;

        void Awake()
        {
            _unit = GetComponent<Unit>();
            if (_body == null)
            {
                var r = GetComponentInChildren<Renderer>();
                _body = r != null ? r.transform : transform;
            }
            _baseScale = _body.localScale;
            _basePos = _body.localPosition;
        }

        void OnEnable()
        {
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

        void OnDamaged(UnitDamagedEvent e) { if (e.Target == _unit && !_dead) _hit = 1f; }
        void OnDied(UnitDiedEvent e) { if (e.Unit == _unit) { _dead = true; _deathT = 0f; } }
        // Downed collapses like a death; recovered stands it back up.
        void OnRecovered(UnitRecoveredEvent e)
        {
            if (e.Unit == _unit)
            {
                _dead = false;
                _deathT = -1f;
            }
        }
        void OnDowned(UnitDownedEvent e) { if (e.Unit == _unit) { _dead = true; _deathT = 0f; } }
        void OnAnnouncing(AbilityAnnouncingEvent e)
        {
            if (e.Caster == _unit && !_dead)
            {
                _attackT = 0f;
            }
        }

        void LateUpdate()
        {
            if (_body == null) return;
            if (!_grounded) GroundToTile();

            float dt = Time.deltaTime;
            if (_dead)
            {
                _deathT += dt;
                float n = Mathf.Clamp01(_deathT / Mathf.Max(0.01f, _deathDuration));
                float ease = 1f - (1f - n) * (1f - n);
                float f = Mathf.Lerp(1f, _deathFlatten, ease);
                ApplyScale(f, Mathf.Lerp(1f, _deathSpread, ease));
                SetBodyY(f, 0f);                                 // bottom stays planted while it flattens
                return;
            }

            float squash = 1f;              // vertical volume factor (1 = normal)
            float hop = 0f;                 // lift (hop only)

            if (_unit.IsMoving)
            {
                // Hop while moving: an |sin| arc lifts it, stretching at the top and squashing near the ground.
                _phase += dt * _hopFreq * Mathf.PI;
                float arc = Mathf.Abs(Mathf.Sin(_phase));
                hop = arc * _hopHeight;
                squash *= 1f + (arc - 0.5f) * 2f * _hopStretch;
            }
            else
            {
                // Idle breathing while standing.
                _phase += dt * _idleSpeed;
                squash *= 1f + Mathf.Sin(_phase) * _idleSquash;
            }

            // Attack pulse: a short wind-up squash that releases upward into the strike.
            if (_attackT >= 0f)
            {
                _attackT += dt;
                if (_attackT >= _attackDuration) _attackT = -1f;
                else
                {
                    float n = _attackT / _attackDuration;
                    squash *= 1f + (Mathf.Sin(n * Mathf.PI) - 0.35f) * _attackLunge;
                }
            }

            // Hit recoil decays.
            if (_hit > 0f) _hit = Mathf.Max(0f, _hit - dt * _hitRecover);
            squash *= 1f - _hit * _hitSquash;

            ApplyScale(squash, VolumeLateral(squash));   // widen as it compresses → volume preserved
            SetBodyY(squash, hop);
        }

        // Keep the base anchored to the tile for the current vertical factor, plus any hop lift.
        void SetBodyY(float f, float hop)
        {
            _body.localPosition = new Vector3(_basePos.x, _pivotToBottom * f + hop * _invScaleY, _basePos.z);
        }

        // Measure the base's offset below the body pivot once, from the real renderer bounds. Uses
        // _pivotToBottom so idle/hit squash keep the base flush with the tile.
        void GroundToTile()
        {
            Bounds b = CombinedBounds();
            if (b.size.y <= 0f) return;                          // mesh not live yet — retry next frame
            _invScaleY = 1f / Mathf.Max(0.0001f, transform.localScale.y);   // divide the root's y scale out of the offset
            _pivotToBottom = (_body.position.y - b.min.y) * _invScaleY;
            _grounded = true;
        }

        Bounds CombinedBounds()
        {
            var rs = GetComponentsInChildren<Renderer>();
            Bounds b = default;
            bool any = false;
            foreach (var r in rs)
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return any ? b : default;
        }

        // Vertical factor on y, lateral factor on x and z, both relative to the captured base scale.
        void ApplyScale(float yFactor, float lateralFactor)
        {
            yFactor = Mathf.Max(0.05f, yFactor);
            _body.localScale = new Vector3(_baseScale.x * lateralFactor, _baseScale.y * yFactor, _baseScale.z * lateralFactor);
        }

        // Lateral scale that keeps the volume when the vertical one is squashed: 1/sqrt(yFactor).
        static float VolumeLateral(float yFactor) => 1f / Mathf.Sqrt(Mathf.Max(0.05f, yFactor));
    }
}
