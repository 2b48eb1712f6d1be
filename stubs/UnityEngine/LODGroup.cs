// Stand-in for Unity's LODGroup: the renderers of each level of detail.
namespace UnityEngine
{
    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => _lods;
    }
}
