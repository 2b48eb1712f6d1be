// Stand-in for Unity's LineRenderer: holds its points and look; nothing is drawn.
namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => System.Array.Resize(ref m_positions, value); }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; }

        public void SetPositions(Vector3[] positions) => System.Array.Copy(positions, m_positions, System.Math.Min(positions.Length, m_positions.Length));
        public Vector3 GetPosition(int index) => m_positions[index];
    }
}
