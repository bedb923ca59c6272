// Stand-in for the Unity engine: Scene.
namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name => "main";

        public bool IsValid() => true;
    }
}
