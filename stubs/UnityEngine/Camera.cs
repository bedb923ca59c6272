// Stand-in for the Unity engine: Camera.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        // The first active camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.CompareTag("MainCamera") && c.isActiveAndEnabled)
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }
}
