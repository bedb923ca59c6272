// Stand-in for the Unity engine: UIBehaviour.
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
    }
}
