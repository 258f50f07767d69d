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
            if (_instance != null) return;
            var GO = new GameObject("_ObjectiveHUD");
            _instance = GO.AddComponent<ObjectiveHUD>();
            DontDestroyOnLoad(GO);
        }

        void OnGUI()
        {
            var TURNS = TurnManager.Instance;
            if (TURNS == null || !TURNS.BattleActive || TURNS.Objectives == null || !TURNS.Objectives.HasAny) return;

            if (_title == null)
                _title = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
            if (_line == null)
                _line = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperLeft };

            var ROWS = TURNS.Objectives.Status(TURNS.Units, TURNS.TurnNumber).ToList();
            if (ROWS.Count == 0) return;

            float W = 250f, X = (Screen.width - W) * 0.5f, Y = 12f;
            var BOX = new Rect(X, Y, W, 26f + ROWS.Count * 18f);
            var PREV = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(BOX, Texture2D.whiteTexture);
            GUI.color = PREV;

            _title.normal.textColor = new Color(0.86f, 0.72f, 0.42f);
            GUI.Label(new Rect(X + 10f, Y + 5f, W - 16f, 18f), "Objectives", _title);

            float ROW_Y = Y + 24f;
            foreach (var R in ROWS)
            {
                var (TEXT, DONE, FAILED) = R;
                _line.normal.textColor = FAILED ? new Color(0.9f, 0.35f, 0.3f) : (DONE ? new Color(0.5f, 0.85f, 0.45f) : Color.white);
                GUI.Label(new Rect(X + 12f, ROW_Y, W - 18f, 18f), (FAILED ? "✕  " : DONE ? "✓  " : "•  ") + TEXT, _line);
                ROW_Y += 18f;
            }
        }
    }
}
