/*
 * Draws a small objectives panel at the top centre of the screen while a battle with objectives is
 * active. The object is created automatically after the first scene load and kept across scenes.
 * Each status row from the turn manager is coloured and given a symbol by its state.
 */
using System.Linq;
using UnityEngine;

namespace Phalanx.Combat
{
    public class ObjectiveHUD : MonoBehaviour
    {
        static ObjectiveHUD _instance;
        GUIStyle _title, _line;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // This guard keeps the HUD to a single instance.
            if (_instance != null) return;
            var go = new GameObject("_ObjectiveHUD");
            _instance = go.AddComponent<ObjectiveHUD>();
            DontDestroyOnLoad(go);
        }

        void OnGUI()
        {
            var turns = TurnManager.Instance;
            if (turns == null || !turns.BattleActive || turns.Objectives == null || !turns.Objectives.HasAny) return;

            // The styles are created lazily inside OnGUI because GUI.skin is only usable during
            // GUI calls.
            if (_title == null)
                _title = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
            if (_line == null)
                _line = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperLeft };

            var rows = turns.Objectives.Status(turns.Units, turns.TurnNumber).ToList();
            if (rows.Count == 0) return;

            float w = 250f, x = (Screen.width - w) * 0.5f, y = 12f;
            // Height is 26 plus 18 per row, so three objectives give an 80-pixel box.
            var box = new Rect(x, y, w, 26f + rows.Count * 18f);
            var prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = prev;

            _title.normal.textColor = new Color(0.86f, 0.72f, 0.42f);
            GUI.Label(new Rect(x + 10f, y + 5f, w - 16f, 18f), "Objectives", _title);

            float rowY = y + 24f;
            foreach (var (text, done, failed) in rows)
            {
                // Failed takes priority over done, and everything else is white.
                _line.normal.textColor = failed ? new Color(0.9f, 0.35f, 0.3f) : (done ? new Color(0.5f, 0.85f, 0.45f) : Color.white);
                GUI.Label(new Rect(x + 12f, rowY, w - 18f, 18f), (failed ? "✕  " : done ? "✓  " : "•  ") + text, _line);
                rowY += 18f;
            }
        }
    }
}
