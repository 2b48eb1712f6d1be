// Stand-in for Unity's Mesh.
namespace UnityEngine
{
    public class Mesh : Object
    {
    }
}
