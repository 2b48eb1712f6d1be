// Stand-in for Unity UI: data only, nothing is drawn.
namespace UnityEngine.UI
{
}
