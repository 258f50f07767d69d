using Phalanx.Combat;
using Phalanx.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Phalanx.UI
{
    /// <summary>
    /// Shows the stamina cost (and any fall damage) of a previewed move just above the target tile.
    /// Resubscribes on every scene load and only draws while a preview is shown. IMGUI keeps it
    /// dependency‑free. Pure HUD — the event carries all the stats.
    /// </summary>
    public class MoveCostTooltip : MonoBehaviour
    {
        static MoveCostTooltip _instance;

        bool _show;
        int _stCost, _fall;
        Vector3 _world;
        GUIStyle _style;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_instance != null) return;
            _instance = new GameObject("_MoveCostTooltip").AddComponent<MoveCostTooltip>();
            DontDestroyOnLoad(_instance.gameObject);
        }

        void OnEnable() { SceneManager.sceneLoaded += OnScene; Sub(); }
        void OnDisable() { SceneManager.sceneLoaded -= OnScene; EventBus.Unsubscribe<MovePreviewEvent>(OnMove); }
        void OnScene(Scene s, LoadSceneMode m) => Sub();
        void Sub() { EventBus.Unsubscribe<MovePreviewEvent>(OnMove); EventBus.Subscribe<MovePreviewEvent>(OnMove); }

        void OnMove(MovePreviewEvent e)
        {
            _show = e.Show;
            _stCost = e.StaminaCost;
            _fall = e.FallDamage;
            _world = e.WorldPoint;
        }

        void OnGUI()
        {
            if (!_show || (_stCost <= 0 && _fall <= 0)) return;
            var cam = Camera.main;
            if (cam == null) return;
            var sp = cam.WorldToScreenPoint(_world + Vector3.up * 0.7f);
            if (sp.z < 0) return; // behind camera
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                    { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

            string txt = $"−{_stCost} ST" + (_fall > 0 ? $"   −{_fall} HP" : "");
            var r = new Rect(sp.x - 62, Screen.height - sp.y - 34, 124, 24);
            var prev = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.62f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
            _style.normal.textColor = _fall > 0 ? new Color(1f, 0.55f, 0.5f) : Color.white;
            GUI.Label(r, txt, _style);
        }
    }
}
