// Stand-in for Unity's Joint.
namespace UnityEngine
{
    public class Joint : Component
    {
    }
}
