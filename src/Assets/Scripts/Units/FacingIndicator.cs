using UnityEngine;
using Phalanx.Units;

namespace Phalanx.Combat
{
    /// <summary>
    /// Renders four small direction markers around a unit with the unit's current Facing highlighted.
    /// Refreshed via SetFacing.
    /// </summary>
    public class FacingIndicator : MonoBehaviour
    {
        private readonly GameObject[] _nodes = new GameObject[4];
        private readonly MaterialPropertyBlock[] _mpbs = new MaterialPropertyBlock[4];

        // Bright yellow marks the current facing; grey is dim enough to read as "not this one".
        private static readonly Facing[] Dirs = { Facing.North, Facing.East, Facing.South, Facing.West };
        private static readonly Vector3[] Offsets = {
            new Vector3(0f, 0f,  0.7f),
            new Vector3( 0.7f, 0f, 0f),
            new Vector3(0f, 0f, -0.7f),
            new Vector3(-0.7f, 0f, 0f),
        };
        private static readonly Color Inactive = new Color(0.45f, 0.45f, 0.45f);
        private static readonly Color Active   = new Color(1.0f, 0.9f, 0.1f);

        private void Awake()
        {
            for (int i = 0; i < 4; i++)
            {
                var node = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(node.GetComponent<Collider>());
                node.transform.SetParent(transform, false);
                node.transform.localPosition = Offsets[i];
                node.transform.localScale = Vector3.one * 0.2f;
                _nodes[i] = node;
                _mpbs[i] = new MaterialPropertyBlock();
            }
        }

        public void SetFacing(Facing facing)
        {
            for (int i = 0; i < 4; i++)
            {
                _mpbs[i].SetColor("_BaseColor", Dirs[i] == facing ? Active : Inactive);
                _nodes[i].GetComponent<Renderer>().SetPropertyBlock(_mpbs[i]);
            }
        }
    }
}
