// Stand-in for Unity's Scene: the stand-in loads no asset bundles, so every object lives in the scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public bool IsValid() => true;
    }
}
