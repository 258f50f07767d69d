/*
 * Builds the three out-of-battle scenes. Each is one main camera at (0, 1, -10) with no rotation,
 * plus one screen object created through Screen, whose JSON text gives asset paths for that
 * screen's fields.
 */
using Phalanx.UI;
using UnityEngine;

namespace Phalanx.Player
{
    public static partial class Scenes
    {
        /// <summary>WorldMap: the atlas screen on the world map asset.</summary>
        private static void BuildWorldMap()
        {
            MainCamera(new Vector3(0f, 1f, -10f), Quaternion.identity);
            // _partyFrames lists two token images and _partyOffset holds an x, y pair of 0 and
            // -18, written as a JSON array and object rather than single paths.
            Screen<WorldMapScreen>("WorldMapScreen", """
                {
                  "_map": "Content/Maps/WorldMap",
                  "_nodeSprite": "Art/MapNode",
                  "_glowSprite": "Art/MapNodeGlow",
                  "_partyFrames": ["Art/PartyToken0", "Art/PartyToken1"],
                  "_partyOffset": { "x": 0, "y": -18 }
                }
                """);
        }

        /// <summary>Town: the town menu.</summary>
        private static void BuildTown()
        {
            MainCamera(new Vector3(0f, 1f, -10f), Quaternion.identity);
            Screen<TownScreen>("TownScreen", """{ "_shopImage": "Art/TownShop" }""");
        }

        /// <summary>Camp: party management.</summary>
        private static void BuildCamp()
        {
            MainCamera(new Vector3(0f, 1f, -10f), Quaternion.identity);
            Screen<CampScreen>("CampScreen", """
                {
                  "_fallbackParty": ["Content/Units/Aldric", "Content/Units/Mira", "Content/Units/Bren"],
                  "_fallbackAttack": "Content/Abilities/Attack"
                }
                """);
        }
    }
}
