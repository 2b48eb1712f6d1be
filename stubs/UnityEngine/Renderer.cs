// Stand-in for Unity's Renderer: enabled, bounds, materials and shadows, data only; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        Bounds? _bounds;

        public bool enabled { get; set; } = true;

        /// <summary>A copy on each get and set, as in Unity.</summary>
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }

        /// <summary>World bounds: as set, else the mesh of the object's MeshFilter under its transform, else its position.</summary>
        public Bounds bounds
        {
            get
            {
                if (_bounds.HasValue) return _bounds.Value;
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Collider.WorldBounds(transform, mesh.bounds);
            }
            set => _bounds = value;
        }
        public Material material { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }
}
