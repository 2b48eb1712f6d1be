// Stand-in for Unity's RectTransform: anchors, pivot, position and size as data.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }
}
