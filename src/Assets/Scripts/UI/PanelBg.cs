using UnityEngine;
using UnityEngine.UIElements;

namespace Phalanx.UI
{
    /// <summary>
    /// Feathered‑rectangle background for a panel element, drawn with raw geometry rather than a
    /// border image. A solid core is surrounded on each side by a band whose alpha fades from the
    /// inner edge to the outer, which makes the whole thing read as soft rather than hard-edged.
    /// </summary>
    public static class PanelBg
    {
        public static readonly Color32 CombatNavy = new Color32(23, 28, 38, 222);

        public static void Feather(VisualElement ve, Color32? color = null)
        {
            var c = color ?? CombatNavy;
            ve.AddToClassList("combat-panel");
            ve.generateVisualContent += mgc => DrawFeathered(mgc, ve.layout.width, ve.layout.height, c);
        }

        public static void DrawFeathered(MeshGenerationContext mgc, float w, float h, Color32 solid)
        {
            if (w <= 2 || h <= 2) return; // too small to draw
            float f = Mathf.Min(9f, Mathf.Min(w, h) * 0.45f); // diffusion depth
            var clear = new Color32(solid.r, solid.g, solid.b, 0);

            var p = new[]
            {
                new Vector2(0, 0), new Vector2(w, 0), new Vector2(w, h), new Vector2(0, h), // outer 0‑3
                new Vector2(f, f), new Vector2(w - f, f), new Vector2(w - f, h - f), new Vector2(f, h - f), // inner 4‑7
            };
            var verts = new Vertex[8];
            for (int i = 0; i < 8; i++)
            {
                verts[i].position = new Vector3(p[i].x, p[i].y, Vertex.nearZ);
                verts[i].tint = i < 4 ? clear : solid;
            }
            var idx = new ushort[]
            {
                4, 5, 6, 4, 6, 7,   // solid core
                0, 1, 5, 0, 5, 4,   // top band
                1, 2, 6, 1, 6, 5,   // right band
                2, 3, 7, 2, 7, 6,   // bottom band
                3, 0, 4, 3, 4, 7,   // left band
            };

            var data = mgc.Allocate(8, idx.Length);
            data.SetAllVertices(verts);
            data.SetAllIndices(idx);
        }
    }
}
