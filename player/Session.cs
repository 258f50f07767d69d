using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Phalanx.Player
{
    /// <summary>
    /// One run of the game as the player sees it: boots like the Unity player, runs frames at a
    /// fixed step, and plays the user's commands. The console start and the tests both use it.
    /// </summary>
    public sealed class Session
    {
        public const float FrameStep = 1f / 30f;
        private const int FrameMilliseconds = 33;

        public const string Help = "commands: show | click TEXT | hover TEXT | wheel TEXT N | drag TEXT DX DY | key NAME | tile X Y | type TEXT | wait SECONDS | quit"
            + " (TEXT #N: the Nth match; X Y: the panel point, for the pointer verbs)";

        // Log lines written so far (one subscription for the process, however many sessions a test run makes).
        private static int _logLines;

        static Session()
        {
            Application.logMessageReceived += (_, _, _) => _logLines++;
        }

        /// <summary>Registers the scenes, calls the [RuntimeInitializeOnLoadMethod]s around loading
        /// Title, and runs frames until the title screen has settled.</summary>
        public void Boot()
        {
            Debug.Log($"[Player] Phalanx {Application.version} starting; data in {Application.persistentDataPath}");
            Scenes.RegisterAll();
            var game = typeof(Phalanx.Core.GameStateManager).Assembly;
            Engine.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, game);
            if (Engine.HasScene("Title")) Engine.LoadScene("Title");
            Engine.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, game);
            Settle();
        }

        /// <summary>Runs one command; returns what changed on screen, or null for quit.</summary>
        public string Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return "";
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            List<string> before = ScreenText.Lines();
            string scene = Engine.ActiveScene;
            switch (verb)
            {
                case "quit":
                    return null;
                case "show":
                    return Show();
                case "click":
                    string clicked = Click(arg);
                    if (clicked != null) return clicked;
                    break;
                case "hover":
                case "wheel":
                case "drag":
                    string missing = Pointer(verb, arg);
                    if (missing != null) return missing;
                    break;
                case "key":
                    if (arg.Length == 0) return "key NAME (escape, space, enter…)";
                    Keyboard.current.Press(arg);
                    break;
                case "tile":
                    string missed = Tile(arg);
                    if (missed != null) return missed;
                    break;
                case "type":
                    if (UIToolkitHost.Focused is Slider slider && float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        slider.value = v;
                    else if (!UIToolkitHost.Type(arg)) return "no text field or slider has the focus";
                    break;
                case "wait":
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) return "wait SECONDS";
                    Run(seconds);
                    break;
                default:
                    return Help;
            }
            Settle();
            return Changes(before, scene);
        }

        /// <summary>The whole visible UI, one line per row.</summary>
        public string Show() => string.Join(Environment.NewLine, ScreenText.Lines());

        /// <summary>Runs frames for this many seconds of game time.</summary>
        public void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameStep) Engine.Step(FrameStep);
        }

        /// <summary>Runs frames until the screen, the log and the coroutines have been still for a
        /// second and no web request is out (the game waits for the player), or for at most
        /// <paramref name="maxSeconds"/> of game time.</summary>
        public void Settle(float maxSeconds = 30f)
        {
            string last = null;
            int logs = _logLines, steps = Engine.CoroutineSteps;
            float still = 0f;
            for (float t = 0f; t < maxSeconds && still < 1f; t += FrameStep)
            {
                // A web request runs in real time: wait for it rather than for game time.
                bool waiting = UnityEngine.Networking.UnityWebRequest.InFlight > 0;
                if (waiting)
                {
                    System.Threading.Thread.Sleep(FrameMilliseconds);
                    t -= FrameStep;
                }
                Engine.Step(FrameStep);
                string now = string.Join("\n", ScreenText.Lines());
                bool quiet = !waiting && now == last && logs == _logLines && steps == Engine.CoroutineSteps;
                still = quiet ? still + FrameStep : 0f;
                last = now;
                logs = _logLines;
                steps = Engine.CoroutineSteps;
            }
        }

        private string Click(string arg)
        {
            if (arg.Length == 0) return "click TEXT";
            var (text, nth) = Nth(arg);
            VisualElement target = ScreenText.Find(text, nth);
            if (target != null)
                return UIToolkitHost.Click(target) ? null : $"'{arg}' is disabled";
            foreach (var (rect, label) in GUIHost.Labels)
            {
                if (!string.Equals(label.Trim(), text, StringComparison.OrdinalIgnoreCase) || nth-- > 1) continue;
                GUIHost.QueueMouse(EventType.MouseDown, rect.center);
                GUIHost.QueueMouse(EventType.MouseUp, rect.center);
                return null;
            }
            return $"nothing visible reads '{arg}'";
        }

        /// <summary>hover TEXT, wheel TEXT N or drag TEXT DX DY: the pointer on the element TEXT names, as for click.
        /// In place of TEXT, a panel point X Y: the element the topmost document picks there gets the events at that point.</summary>
        private static string Pointer(string verb, string arg)
        {
            int count = verb == "drag" ? 2 : verb == "wheel" ? 1 : 0;
            Match m = Regex.Match(arg, @"^(.*?\S)((?:\s+-?\d+(?:\.\d+)?){" + count + "})$");
            if (!m.Success) return verb + " TEXT" + (count == 2 ? " DX DY" : count == 1 ? " N" : "");
            float[] n = Numbers(m.Groups[2].Value);
            string what = m.Groups[1].Value;
            Vector2? at = null;
            VisualElement target;
            if (Regex.IsMatch(what, @"^-?\d+(?:\.\d+)?\s+-?\d+(?:\.\d+)?$"))
            {
                float[] p = Numbers(what);
                at = new Vector2(p[0], p[1]);
                target = UIToolkitHost.Documents.Reverse().Select(d => d.rootVisualElement.panel?.Pick(at.Value)).FirstOrDefault(e => e != null);
                if (target == null) return $"nothing is at ({what})";
            }
            else
            {
                var (text, nth) = Nth(what);
                target = ScreenText.Find(text, nth);
                if (target == null) return $"nothing visible reads '{what}'";
            }
            bool done = count == 2 ? UIToolkitHost.Drag(target, new Vector2(n[0], n[1]), at)
                : count == 1 ? UIToolkitHost.Wheel(target, n[0], at)
                : UIToolkitHost.Hover(target, at);
            return done ? null : $"'{what}' is disabled";
        }

        private static float[] Numbers(string s) =>
            s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>TEXT and N from "TEXT #N" (N = 0 without it).</summary>
        private static (string text, int nth) Nth(string arg)
        {
            Match m = Regex.Match(arg, @"^(.*\S)\s+#(\d+)$");
            return m.Success ? (m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : (arg, 0);
        }

        /// <summary>Moves the mouse onto the grid tile's screen point (through the camera) and clicks, unless
        /// the game's UI covers that point (UIPointerGuard), which it reports instead.</summary>
        private string Tile(string arg)
        {
            string[] xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length != 2 || !int.TryParse(xy[0], out int x) || !int.TryParse(xy[1], out int y)) return "tile X Y";
            var grid = Phalanx.Grid.GridSystem.Instance;
            var tile = grid != null ? grid.GetTile(new Vector2Int(x, y)) : null;
            if (tile == null || Camera.main == null) return $"no tile ({x}, {y}) on screen";
            UIToolkitHost.Hover(null);
            for (int i = 0; i < 2; i++)
            {
                Vector3 screen = Camera.main.WorldToScreenPoint(grid.StandPosition(tile));
                Mouse.current.MoveTo(new Vector2(screen.x, screen.y));
                if (i == 0) Engine.Step(FrameStep);
            }
            if (Phalanx.UI.UIPointerGuard.Blocks(Mouse.current.position.ReadValue())) return $"tile ({x}, {y}) is under the UI: no click";
            Mouse.current.Click();
            return null;
        }

        /// <summary>The lines that appeared or went away, or the whole screen after a scene change.</summary>
        private string Changes(List<string> before, string scene)
        {
            List<string> after = ScreenText.Lines();
            if (Engine.ActiveScene != scene) return string.Join(Environment.NewLine, after);
            var gone = new List<string>(before);
            var added = new List<string>();
            foreach (string l in after)
                if (!gone.Remove(l)) added.Add(l);
            if (added.Count == 0 && gone.Count == 0) return "(no change)";
            return string.Join(Environment.NewLine, gone.Select(l => "- " + l).Concat(added.Select(l => "+ " + l)));
        }
    }
}
