// Stand-in for Unity UI Toolkit: custom drawing types (generateVisualContent). Inert: nothing is drawn.
namespace UnityEngine.UIElements
{
    /// <summary>Passed to generateVisualContent; the stand-in never renders, so it records nothing.</summary>
    public class MeshGenerationContext
    {
        private readonly Painter2D _painter2D = new Painter2D();

        public Painter2D painter2D => _painter2D;

        public MeshWriteData Allocate(int vertexCount, int indexCount) => new MeshWriteData();
    }

    /// <summary>Vector drawing API; calls are accepted and ignored.</summary>
    public class Painter2D
    {
        internal Painter2D()
        {
        }

        public float lineWidth { get; set; } = 1f;

        public Color strokeColor { get; set; } = Color.black;

        public void BeginPath()
        {
        }

        public void MoveTo(Vector2 pos)
        {
        }

        public void LineTo(Vector2 pos)
        {
        }

        public void Stroke()
        {
        }
    }

    /// <summary>Mesh data for custom drawing; accepted and ignored.</summary>
    public class MeshWriteData
    {
        internal MeshWriteData()
        {
        }

        public void SetAllVertices(Vertex[] vertices)
        {
        }

        public void SetAllIndices(ushort[] indices)
        {
        }
    }

    public struct Vertex
    {
        /// <summary>The z to give vertices so they are drawn.</summary>
        public static readonly float nearZ = 0f;

        public Vector3 position;

        public Color32 tint;
    }
}
