using Phalanx.Combat;
using Phalanx.Core;
using UnityEngine;

namespace Phalanx.UI
{
    /// <summary>
    /// Drop on the combat scene (with BattleManager). A Victory result records that level as
    /// conquered on the run map. Loses and retreats record nothing.
    /// </summary>
    public class CombatResultRecorder : MonoBehaviour
    {
        void OnEnable() => EventBus.Subscribe<BattleEndedEvent>(OnBattleEnded);
        void OnDisable() => EventBus.Unsubscribe<BattleEndedEvent>(OnBattleEnded);

        void OnBattleEnded(BattleEndedEvent e)
        {
            if (e.Result != BattleResult.Victory) return;
            var level = SceneLoader.Instance != null ? SceneLoader.Instance.PendingLevel : null;
            if (level != null) MapProgress.MarkCleared(level.LevelName);
        }
    }
}
