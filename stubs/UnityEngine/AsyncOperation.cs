// Stand-in for the Unity engine: AsyncOperation (a coroutine yielding one resumes next frame).
namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
    }
}
