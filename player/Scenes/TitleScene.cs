/*
 * Builds the Title scene, the one Session.Boot loads: a _Managers object with the game-wide
 * components, the main camera, the title screen, and a canvas holding the nebula, logo and options
 * popup, with the crystals as a root object. MainCamera and Child are shared helpers that the
 * other scene builders also call.
 */
using Phalanx.Audio;
using Phalanx.Core;
using Phalanx.Party;
using Phalanx.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.Player
{
    public static partial class Scenes
    {
        /// <summary>Title: the persistent managers (kept across scenes), the main-menu bootstrap,
        /// the UI Toolkit title screen, and the title's backdrop pieces (uGUI options popup,
        /// nebula, crystals, logo).</summary>
        private static void BuildTitle()
        {
            var managers = new GameObject("_Managers");
            Add<SceneLoader>(managers);
            Add<PartyState>(managers, """
                { "_startingParty": ["Content/Units/Aldric", "Content/Units/Mira", "Content/Units/Bren"] }
                """);
            Add<GameStateManager>(managers);
            // AudioManager's Awake calls DontDestroyOnLoad on this shared object, so all five
            // managers outlive scene loads. A second build of Title finds an existing Instance and
            // destroys this whole object.
            Add<AudioManager>(managers);
            Add<GameBootstrap>(managers, """{ "_startState": "MainMenu" }""");

            MainCamera(new Vector3(0f, 1f, -10f), Quaternion.identity);

            Screen<TitleScreen>("TitleScreen", """
                { "_background": "Art/TitleBackdrop" }
                """);

            var canvas = new GameObject("TitleCanvas");
            Add<Canvas>(canvas);
            var nebula = Child(canvas, "Nebula");
            Add<NebulaScroll>(nebula, """{ "_mode": "Drift" }""");
            Add<LogoPulse>(Child(canvas, "Logo"));
            Add<CrystalCycle>(new GameObject("Crystals"));

            var options = Child(canvas, "OptionsPopup");
            var menu = Add<OptionsMenu>(options);
            // Each name gives a row with a Slider and a Label child, linked to the menu fields
            // built from it: "music" gives _musicSlider and _musicLabel.
            foreach (string name in new[] { "difficulty", "master", "music", "sfx" })
            {
                var row = Child(options, name);
                Link(menu, $"_{name}Slider", Add<UnityEngine.UI.Slider>(Child(row, "Slider")));
                Link(menu, $"_{name}Label", Add<TextMeshProUGUI>(Child(row, "Label")));
            }
        }

        /// <summary>The scene's camera, tagged MainCamera.</summary>
        internal static Camera MainCamera(Vector3 position, Quaternion rotation)
        {
            // The MainCamera tag is what Unity's Camera.main looks up.
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.SetPositionAndRotation(position, rotation);
            return Add<Camera>(go);
        }

        internal static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
