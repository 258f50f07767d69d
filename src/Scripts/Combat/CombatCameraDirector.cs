using Phalanx.Cameras;
using Phalanx.Core;
using Phalanx.Units;
using UnityEngine;

namespace Phalanx.Combat
{
    /// <summary>
    /// Directs the camera through the on-screen part of every ability exchange:
    /// casting announcement, then the first struck target (or the aimed point).
    /// Once the ability resolves, the camera follows the active unit again; the
    /// next exchange focuses again.
    /// </summary>
    public class CombatCameraDirector : MonoBehaviour
    {
        private bool _sequenceActive;
        private bool _impactFocused;

        private void OnEnable()
        {
            EventBus.Subscribe<AbilityAnnouncingEvent>(OnAnnouncing);
            EventBus.Subscribe<AbilityUsedEvent>(OnUsed);
            EventBus.Subscribe<ChargeFiredEvent>(OnChargeFired);
            EventBus.Subscribe<AbilityResolvedEvent>(OnResolved);
        }

        private void OnDisable()
        {
            EventBus.Unsubscribe<AbilityAnnouncingEvent>(OnAnnouncing);
            EventBus.Unsubscribe<AbilityUsedEvent>(OnUsed);
            EventBus.Unsubscribe<ChargeFiredEvent>(OnChargeFired);
            EventBus.Unsubscribe<AbilityResolvedEvent>(OnResolved);
        }

        private void OnAnnouncing(AbilityAnnouncingEvent evt)
        {
            _sequenceActive = true;
            _impactFocused = false;
            if (CameraRig.Instance != null)
                CameraRig.Instance.FollowTarget = null; // exchanges own the camera
            if (evt.Caster != null)
                CameraRig.Instance?.FocusOn(evt.Caster.transform.position, instant: false);
        }

        private void OnUsed(AbilityUsedEvent evt)
            => FocusImpact(evt.Targets, evt.ImpactPoint);

        private void OnChargeFired(ChargeFiredEvent evt)
            => FocusImpact(evt.Targets, evt.ImpactPoint);

        // Focus ONCE, on the first struck target — never re-cut between multiple
        // hits in the same exchange; AoE with no target registered at all falls
        // back to the aimed point.
        private void FocusImpact(Unit[] targets, Vector3 impactPoint)
        {
            if (!_sequenceActive || _impactFocused || CameraRig.Instance == null)
                return;
            _impactFocused = true;
            Unit focus = null;
            if (targets != null)
                foreach (var t in targets)
                    if (t != null) { focus = t; break; }
            CameraRig.Instance.FocusOn(focus != null ? focus.transform.position : impactPoint, instant: false);
        }

        private void OnResolved(AbilityResolvedEvent evt)
        {
            _sequenceActive = false;
            var active = TurnManager.Instance != null ? TurnManager.Instance.ActiveUnit : null;
            if (CameraRig.Instance != null)
                CameraRig.Instance.FollowTarget = active != null ? active.transform : null;
        }
    }
}
