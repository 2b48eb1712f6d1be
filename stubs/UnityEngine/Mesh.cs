// Stand-in for Unity's Mesh: vertices, triangles per submesh and bounds, data only. Every change swaps in new arrays, so an Instantiate copy stays apart.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[][] _submeshes = { new int[0] };

        public bool isReadable = true;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public int subMeshCount => _submeshes.Length;

        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            var s = (int[][])_submeshes.Clone();
            s[submesh] = triangles.ToArray();
            _submeshes = s;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
}
