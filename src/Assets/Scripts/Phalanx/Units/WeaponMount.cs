using System.Collections.Generic;
using Phalanx.Combat;
using Phalanx.Core;
using UnityEngine;

namespace Phalanx.Units
{
    // Mounts each equipped slot's weapon mesh into the humanoid's hand bones.
    // Mounts on BattleStartedEvent (Mount() is public for other callers, and the
    // context menu re-mounts); unmounts when disabled.
    public class WeaponMount : MonoBehaviour
    {
        private Animator _animator;
        private Unit _unit;
        private UnitAnimator _unitAnimator;
        private readonly List<GameObject> _mounted = new List<GameObject>();

        // Per-weapon motion trails: a TrailRenderer on a tip point of each blade that
        // emits only while the unit is Attacking. Rebuilt with the meshes on every
        // (re)mount and retired with them.
        private readonly List<TrailRenderer> _bladeTrails = new List<TrailRenderer>();
        private Material _trailMat;

        private void Awake()
        {
            _unit = GetComponent<Unit>();
            _unitAnimator = GetComponent<UnitAnimator>();
            _animator = GetComponentInChildren<Animator>();
        }

        // Blade trails emit only while the unit is Attacking.
        private void Update()
        {
            if (_bladeTrails.Count == 0) return;
            // Without a UnitAnimator, trails never emit.
            bool swing = _unitAnimator != null && _unitAnimator.Current == UnitAnimationState.Attacking;
            for (int i = _bladeTrails.Count - 1; i >= 0; i--)
            {
                var tr = _bladeTrails[i];
                // Trails destroyed elsewhere are pruned here.
                if (tr == null) { _bladeTrails.RemoveAt(i); continue; }
                if (tr.emitting != swing) tr.emitting = swing;
            }
        }

        private void OnEnable() => EventBus.Subscribe<BattleStartedEvent>(OnBattleStarted);
        /// <summary>
        /// Because weapons are unmounted here, re-enabling shows none until the next
        /// BattleStartedEvent or Mount call.
        /// </summary>
        private void OnDisable()
        {
            EventBus.Unsubscribe<BattleStartedEvent>(OnBattleStarted);
            Unmount();
        }

        private void OnDestroy()
        {
            if (_trailMat != null) Destroy(_trailMat);
        }

        private void OnBattleStarted(BattleStartedEvent _) => Mount();

        [ContextMenu("Re-mount weapons")]
        private void RemountFromMenu() => Mount();

        public void Mount()
        {
            // Clearing first keeps repeated calls (battle start, context menu) from stacking
            // meshes.
            Unmount();
            // GetBoneTransform only works on humanoid rigs.
            if (_animator == null || !_animator.isHuman || _unit == null || _unit.State?.Equipment == null) return;

            foreach (var kvp in _unit.State.Equipment.Slots)
            {
                EquipmentItemSO item = kvp.Value;
                if (item == null || item.WeaponMesh == null) continue;
                // Slots other than MainHand and OffHand have no socket and are skipped.
                Transform socket = SocketFor(kvp.Key);
                if (socket == null) continue;
                var go = Instantiate(item.WeaponMesh, socket);
                // Weapons are visuals only — strip any colliders shipped with the mesh.
                foreach (var wc in go.GetComponentsInChildren<Collider>())
                    Destroy(wc);
                // Identity pose so the measured bounds reflect the mesh itself; world bounds
                // include the bone's scale, making GripScale a world-space length.
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale    = Vector3.one;

                Physics.SyncTransforms(); // flush hierarchy transform writes so bounds/rays see this frame's pose
                // GripScale = target longest side (0.6 when unset), scaled against the
                // measured bounds; GripEuler and GripPosition = socket-local rotation and
                // offset.
                float longest = LongestDimension(go);
                float wantedLong = item.GripScale > 0.001f ? item.GripScale : 0.6f;
                // Example: a 1.2-long mesh with a GripScale of 0.6 gets a scale of 0.5. A mesh
                // with no renderers uses the target value itself as its scale.
                float scale = longest > 0.00001f ? wantedLong / longest : wantedLong;
                go.transform.localScale = Vector3.one * scale;
                go.transform.localRotation = Quaternion.Euler(item.GripEuler);
                go.transform.localPosition = item.GripPosition;
                _mounted.Add(go);

                // Blade motion trail on a tip point at BladeTipOffset; Update() gates
                // emission on the Attacking state.
                if (item.BladeTrail)
                {
                    // Added after measuring, so the trail does not widen the bounds.
                    // BladeTipOffset is in the mesh's unscaled local space.
                    var tip = new GameObject("BladeTip").transform;
                    tip.SetParent(go.transform, false);
                    tip.localPosition = item.BladeTipOffset;
                    // compensate the blade's own scale
                    tip.localScale = Vector3.one / Mathf.Max(0.0001f, scale);
                    var tr = tip.gameObject.AddComponent<TrailRenderer>();
                    tr.time = 0.25f;
                    tr.startWidth = 0.06f; tr.endWidth = 0f;   // point → slim ribbon
                    tr.numCapVertices = 2;                     // soft ends, not blunt squares
                    tr.autodestruct = false;                   // persistent; Update gates emitting
                    tr.emitting = false;
                    tr.material = TrailMaterial();
                    tr.startColor = item.BladeTrailColor;
                    // Same hue with zero alpha at the tail, so the ribbon fades out.
                    tr.endColor = new Color(item.BladeTrailColor.r, item.BladeTrailColor.g, item.BladeTrailColor.b, 0f);
                    _bladeTrails.Add(tr);
                }
            }
        }

        private Transform SocketFor(EquipmentSlot slot)
        {
            switch (slot)
            {
                case EquipmentSlot.MainHand: return _animator.GetBoneTransform(HumanBodyBones.RightHand);
                case EquipmentSlot.OffHand:  return _animator.GetBoneTransform(HumanBodyBones.LeftHand);
                default:                     return null;
            }
        }

        // Longest side of the combined world bounds of all renderers under the mesh.
        private static float LongestDimension(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return 0f;
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            var s = bounds.size;
            return Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }

        private Material TrailMaterial()
        {
            if (_trailMat == null)
            {
                // One material per WeaponMount is shared by all of its trails and destroyed in
                // OnDestroy.
                _trailMat = new Material(Shader.Find("Sprites/Default")) { name = "BladeTrail" };
            }
            return _trailMat;
        }

        private void Unmount()
        {
            foreach (var go in _mounted) if (go != null) Destroy(go);
            _mounted.Clear();
            // Children destroyed with their mount above; drop the stale references now.
            _bladeTrails.Clear();
        }
    }
}
