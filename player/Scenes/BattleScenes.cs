/*
 * Builds the two battle scenes from code: each first lays down the grid and camera rig through
 * Battlefield, then adds its own objects. PreCombat stops at grid input and the placement screen.
 * Combat puts every battle system on a single CombatSystems object, gives the skydome an object of
 * its own, and adds each UI screen through Screen.
 */
using Phalanx.Cameras;
using Phalanx.Combat;
using Phalanx.Dialogue;
using Phalanx.Grid;
using Phalanx.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.Player
{
    public static partial class Scenes
    {
        /// <summary>PreCombat: the level's grid, the camera rig, grid input and the deployment screen.</summary>
        private static void BuildPreCombat()
        {
            Battlefield();
            Add<GridInputHandler>(new GameObject("GridInput"));
            Screen<PlacementController>("Placement");
        }

        /// <summary>Combat: the battle's systems, presentation and UI.</summary>
        private static void BuildCombat()
        {
            Battlefield();
            var systems = new GameObject("CombatSystems");
            Add<TurnManager>(systems);
            // The JSON text passed with a component carries values keyed by its field names, here
            // two paths under Content/Statuses.
            Add<ActionSystem>(systems, """
                { "_castingStatus": "Content/Statuses/Casting", "_downStatus": "Content/Statuses/Down" }
                """);
            Add<EnemyTurnController>(systems);
            Add<PlayerTurnController>(systems);
            Add<CombatBootstrap>(systems, """
                { "_level": "Content/Levels/GreenField", "_fallbackAttack": "Content/Abilities/Attack" }
                """);
            Add<GridInputHandler>(systems);
            Add<ForcedMovePreview>(systems);
            Add<LootRoller>(systems);
            Add<CombatResultRecorder>(systems);
            Add<CombatVisualController>(systems, """{ "_statusGlow": "StatusGlow" }""");
            Add<CombatCameraDirector>(systems);
            Add<BattleDialogueDirector>(systems);
            Add<CombatSkydome>(new GameObject("Skydome"), """{ "_skyTexture": "Art/Sky" }""");

            // Screen returns the CombatHUD component, so the UIDocument with the CombatHUD asset
            // lands on that same object.
            var hud = Screen<CombatHUD>("CombatHUD");
            Add<UIDocument>(hud.gameObject, """{ "sourceAsset": "UI/CombatHUD" }""");
            Screen<CombatPreviewDialog>("CombatPreviewDialog");
            Screen<TurnOrderTimeline>("TurnOrderTimeline");
            Screen<FloatingCombatText>("FloatingCombatText");
            Screen<DialogueUI>("DialogueUI");
            Screen<BattleResultScreen>("BattleResultScreen");
        }

        /// <summary>The grid and the camera rig with the scene's main camera.</summary>
        private static void Battlefield()
        {
            Add<GridSystem>(new GameObject("GridSystem"));
            var rig = new GameObject("CameraRig");
            Add<CameraRig>(rig);
            // SetParent with false keeps the camera's local pose, so the zero position and
            // identity rotation given to MainCamera put it at the rig's origin, and it moves with
            // the rig.
            MainCamera(Vector3.zero, Quaternion.identity).transform.SetParent(rig.transform, false);
        }
    }
}
