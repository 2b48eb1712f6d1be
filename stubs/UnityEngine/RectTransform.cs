// Stand-in for Unity's RectTransform.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
    }
}
