// Stand-in for Unity's AudioListener: where the sound is heard (its transform).
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
    }
}
