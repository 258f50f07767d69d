using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Phalanx.UI;
using Phalanx.Core;
using Phalanx.Combat;
using Phalanx.Party;

namespace Phalanx.Dev
{
    /// <summary>
    /// Always-on player-feedback affordance: a draggable round "?" bubble. Clicking it
    /// gathers game state (scene, game-state, active unit…), bundles it with the log and
    /// save slots, and opens an email to the developer. Draggable so it never blocks gameplay.
    ///
    /// AUTO-LAUNCHES at runtime and survives scene loads, so it's present in every build
    /// with no prefab/wiring. Toggle with Enabled.
    ///
    /// With an upload endpoint configured, the bundle is uploaded through a presigned PUT and
    /// the email carries its URL; otherwise the zip is revealed for the player to attach.
    /// mailto opens the player's mail app prefilled with subject/body.
    /// </summary>
    public class FeedbackOverlay : MonoBehaviour
    {
        /// <summary>Kill switch — set false to ship with the affordance off.</summary>
        public static bool Enabled = true;

        // Where reports go (mailto:).
        private const string ToAddress = "feedback@studio.example";
        private const string FEEDBACK_ENDPOINT = "https://feedback.studio.example/";
        private const string FEEDBACK_KEY = "YOUR_FEEDBACK_KEY";
        // Settings that point the upload at another server (PHALANX_FEEDBACK_ENDPOINT / _KEY).
        private static string Endpoint => Environment.GetEnvironmentVariable("PHALANX_FEEDBACK_ENDPOINT") ?? FEEDBACK_ENDPOINT;
        private static string Key => Environment.GetEnvironmentVariable("PHALANX_FEEDBACK_KEY") ?? FEEDBACK_KEY;
        private const float Size = 46f;
        private const float TopMargin = 18f;

        private static FeedbackOverlay _instance;
        private Vector2 _pos;            // top-left, screen space (Y measured from TOP)
        private bool _dragging;
        private bool _moved;
        private Vector2 _grabOffset;
        private Vector2 _downPos;
        private Texture2D _circle;
        private GUIStyle _qStyle, _toastStyle;
        private Func<Vector2, bool> _guardArea;
        private string _toast;
        private float _toastUntil;

        static readonly Color Fill = new Color(0.11f, 0.13f, 0.17f, 0.92f);
        static readonly Color Gold = new Color(0.72f, 0.56f, 0.30f, 1f);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (!Enabled || _instance != null) return;
            var go = new GameObject("_FeedbackOverlay");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FeedbackOverlay>();
        }

        private void Awake()
        {
            _pos = new Vector2(Screen.width / 2f - Size/2f, TopMargin); // centered horizontally, near the top
            // Reserve the bubble's screen area with the pointer guard.
            _guardArea = OnBubble;
            UIPointerGuard.ReserveArea(_guardArea);
        }

        private void OnDestroy()
        {
            if (_guardArea != null) UIPointerGuard.ReleaseArea(_guardArea);
        }

        /// <summary>Point is in bottom-left screen space; its Y is flipped to test against the bubble,
        /// which is drawn top-left-origin at <see cref="_pos"/>.</summary>
        private bool OnBubble(Vector2 screenPos)
        {
            var rect = new Rect(_pos.x, _pos.y, Size, Size);
            return rect.Contains(new Vector2(screenPos.x, Screen.height - screenPos.y));
        }

        private void OnGUI()
        {
            if (!Enabled) return;
            GUI.depth = -1000;   // above scene UI
            EnsureStyles();

            var rect = new Rect(_pos.x, _pos.y, Size, Size);
            Event e = Event.current;

            // Drag to move; a click without movement sends feedback.
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (rect.Contains(e.mousePosition))
                    {
                        _dragging = true; _moved = false;
                        _grabOffset = e.mousePosition - _pos;
                        _downPos = e.mousePosition;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (_dragging)
                    {
                        _pos = e.mousePosition - _grabOffset;
                        _pos.x = Mathf.Clamp(_pos.x, 0f, Screen.width - Size);
                        _pos.y = Mathf.Clamp(_pos.y, 0f, Screen.height - Size);
                        if ((e.mousePosition - _downPos).magnitude > 6f) _moved = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (_dragging)
                    {
                        _dragging = false;
                        if (!_moved) SendFeedback();
                        e.Use();
                    }
                    break;
            }

            // Draw the "?" bubble.
            bool hover = _dragging || rect.Contains(e.mousePosition);
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, hover ? 1f : 0.82f);
            GUI.DrawTexture(rect, _circle);
            GUI.color = prev;
            GUI.Label(rect, "?", _qStyle);

            // Transient toast below the bubble.
            if (_toast != null && Time.realtimeSinceStartup < _toastUntil)
                GUI.Label(new Rect(_pos.x + Size/2f - 150f, _pos.y + Size + 4f, 300f, 40f),
                          _toast, _toastStyle);
        }

        // -------------------------------------------------------------------
        // Armored-feedback pipeline
        // -------------------------------------------------------------------
        //   1. Gather context ON DEMAND (never in the play loop → zero perf cost):
        //      app/scene/state, the player log, every save slot and a system fingerprint.
        //   2. Bundle to a timestamped .zip in persistentDataPath/Feedback.
        //   3. Transport LAYERED so it always ends with a real file: PUT to a presigned URL
        //      from the endpoint (if any) → else reveal the zip + fall back to mailto.
        // A file copied by another process (the open log) must be opened SHARED.

        [Serializable] private class PresignResp { public string put; public string uri; public string key; }

        private void SendFeedback()
        {
            try {
                string state = BuildStateSummary();
                string zip = BuildBundle(state);
                if (zip == null) { OpenMail(state, null, null); Toast("Email opened (couldn't bundle files)."); return; }

                // With an upload backend: it issues a presigned PUT + the object URL we email.
                if (!string.IsNullOrEmpty(Endpoint)) {
                    Toast("Uploading your report…");
                    StartCoroutine(UploadThenMail(zip, state));
                    return;
                }
                // No backend: manual attach by email.
                RevealAndMail(zip, state);
            } catch (Exception e) {
                Debug.LogError($"[Feedback] {e}");
                Toast("Couldn't gather feedback — see Player.log.");
            }
        }

        private void RevealAndMail(string zip, string state)
        {
            RevealInExplorer(zip);
            OpenMail(state, zip, null);
            Toast("Email opened — please attach the file we revealed.");
        }

        /// <summary>Fetch a presigned PUT from the backend, PUT the zip, then email with the
        /// object URL. Falls back to the manual reveal+mail path on any failure.</summary>
        private IEnumerator UploadThenMail(string zipPath, string state)
        {
            string put = null, uri = null;
            using (var req = UnityWebRequest.Get(Endpoint)) {
                req.SetRequestHeader("x-feedback-key", Key);
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) {
                    try { var r = JsonUtility.FromJson<PresignResp>(req.downloadHandler.text);
                          if (r != null) { put = r.put; uri = r.uri; } }
                    catch (Exception e) { Debug.LogWarning($"[Feedback] parse: {e.Message}"); }
                } else Debug.LogWarning($"[Feedback] presign endpoint failed: {req.error}");
            }
            if (string.IsNullOrEmpty(put)) { RevealAndMail(zipPath, state); yield break; }

            byte[] bytes = null;
            try { bytes = File.ReadAllBytes(zipPath); }
            catch (Exception e) { Debug.LogWarning($"[Feedback] read zip: {e.Message}"); }
            if (bytes == null) { RevealAndMail(zipPath, state); yield break; }

            // PUT the zip to the presigned URL.
            using (var req = UnityWebRequest.Put(put, bytes)) {
                req.timeout = 60;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) {
                    Debug.LogWarning($"[Feedback] upload failed: {req.error}");
                    RevealAndMail(zipPath, state); yield break;
                }
            }
            OpenMail(state, null, uri);
            Toast("Report uploaded — email opened.");
        }

        // --- 1. gather ---

        private static string BuildStateSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Version : {Application.version}  {ReadVersionStamp()}");
            sb.AppendLine($"Scene   : {Safe(() => SceneManager.GetActiveScene().name)}");
            sb.AppendLine($"State   : {Safe(() => GameStateManager.Instance?.Current?.GetType().Name)}");
            sb.AppendLine($"Map     : {Safe(() => RunState.CurrentNodeName)}  (story {Safe(() => RunState.StoryIndex.ToString())})");

            var tm = TurnManager.Instance;
            if (tm != null && tm.ActiveUnit != null)
                sb.AppendLine($"Combat  : turn {tm.TurnNumber}, active {Safe(() => tm.ActiveUnit.UnitName)}, {Safe(() => tm.Units?.Count.ToString() ?? "?")} units");
            sb.AppendLine($"Save    : slot {SaveSystem.ActiveSlotId ?? "—"}");
            sb.AppendLine($"When    : {DateTime.Now:u}");
            sb.AppendLine($"Uptime  : {TimeSpan.FromSeconds(Time.realtimeSinceStartup):hh\\:mm\\:ss}");
            sb.AppendLine($"Screen  : {Screen.width}x{Screen.height} {(Screen.fullScreen ? "fullscreen" : "windowed")}");
            sb.AppendLine($"OS      : {SystemInfo.operatingSystem}");
            sb.AppendLine($"GPU     : {SystemInfo.graphicsDeviceName}");
            return sb.ToString();
        }

        // --- 2. bundle ---

        private static string BuildBundle(string state)
        {
            try
            {
                string outDir = Path.Combine(Application.persistentDataPath, "Feedback");
                Directory.CreateDirectory(outDir);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string work = Path.Combine(outDir, "_work_" + stamp);
                Directory.CreateDirectory(work);

                // The state summary is written first.
                File.WriteAllText(Path.Combine(work, "state.txt"), state);

                // The log & save slots are COPIED with shared read handles.
                CopyShared(Application.consoleLogPath, Path.Combine(work, "Player.log"));
                string saveDir = Path.Combine(Application.persistentDataPath, "saves");
                if (Directory.Exists(saveDir))
                {
                    string saves = Path.Combine(work, "saves");
                    Directory.CreateDirectory(saves);
                    foreach (var f in Directory.GetFiles(saveDir, "slot_*.json"))
                        CopyShared(f, Path.Combine(saves, Path.GetFileName(f)));
                }

                string zip = Path.Combine(outDir, $"AbdicantFeedback_{stamp}.zip");
                if (File.Exists(zip)) File.Delete(zip);
                ZipFile.CreateFromDirectory(work, zip);
                Directory.Delete(work, true);
                return zip;
            }
            catch (Exception e) { Debug.LogWarning($"[Feedback] bundle failed: {e.Message}"); return null; }
        }

        // --- 3. send / transport ---

        private static void OpenMail(string state, string attachPath, string uploadedUri)
        {
            string scene = Safe(() => SceneManager.GetActiveScene().name);
            string subject = $"Abdicant feedback — v{Application.version} — {scene}";
            var b = new StringBuilder();
            b.AppendLine("(Describe what happened or your feedback here.)").AppendLine().AppendLine();
            if (!string.IsNullOrEmpty(uploadedUri))
                b.AppendLine("Report bundle uploaded (log + save):").AppendLine(uploadedUri).AppendLine();
            else if (!string.IsNullOrEmpty(attachPath))
                b.AppendLine($"⬇  Please ATTACH the file we just opened in Explorer (your save + log):").AppendLine(attachPath).AppendLine();
            b.AppendLine("——— auto-collected ———").Append(state);
            string body = b.ToString();
            if (body.Length > 1800) body = body.Substring(0, 1800); // mailto length cap

            Application.OpenURL($"mailto:{ToAddress}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
        }

        /// <summary>Opens the OS file browser with the file selected, so the tester can
        /// drag it into their mail app.</summary>
        private static void RevealInExplorer(string path)
        {
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path.Replace('/', '\\') + "\""); }
            catch (Exception e) { Debug.LogWarning($"[Feedback] reveal failed: {e.Message}"); }
        }

        /// <summary>Copy a possibly-locked file using a SHARED read handle (the log is
        /// being written to by Unity right now).</summary>
        private static void CopyShared(string src, string dst)
        {
            try
            {
                if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
                using (var input  = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write))
                    input.CopyTo(output);
            }
            catch (Exception e) { Debug.LogWarning($"[Feedback] copy {Path.GetFileName(src)} failed: {e.Message}"); }
        }

        private static string ReadVersionStamp()
        {
            try
            {
                string p = Path.Combine(Application.dataPath, "..", "version.txt");
                if (File.Exists(p)) return "(" + File.ReadAllText(p).Split('\n')[0].Trim() + ")";
            }
            catch { }
            return "";
        }

        private static string Safe(Func<string> f) { try { return f() ?? "—"; } catch { return "—"; } }

        private void Toast(string msg) { _toast = msg; _toastUntil = Time.realtimeSinceStartup + 4f; }

        private void EnsureStyles()
        {
            if (_circle == null) _circle = MakeCircle(Mathf.CeilToInt(Size * 2f), Fill, Gold);
            if (_qStyle == null)
            {
                _qStyle = new GUIStyle { alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(Size * 0.55f), fontStyle = FontStyle.Bold,
                    normal = { textColor = Gold } };
            }
            if (_toastStyle == null)
            {
                _toastStyle = new GUIStyle { alignment = TextAnchor.UpperCenter, fontSize = 12, wordWrap = true,
                    normal = { textColor = new Color(0.92f, 0.86f, 0.70f, 1f) } };
            }
        }

        // Procedural ring: armored-gold border, dark fill.
        private static Texture2D MakeCircle(int d, Color fill, Color ring)
        {
            var t = new Texture2D(d, d, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            float c = d / 2f, rOut = c, rIn = c - Mathf.Max(2f, d * 0.10f);
            for (int y = 0; y < d; y++)
                for (int x = 0; x < d; x++) {
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                    Color col = dist > rOut ? new Color(0,0,0,0) : (dist >= rIn ? ring : fill);
                    col.a *= Mathf.Clamp01(rOut - dist);
                    t.SetPixel(x, y, col);
                }
            t.Apply();
            return t;
        }
    }
}
