// Stand-in for the Unity engine: TMP_Text, declared by the ui helper until the owner's version lands.
namespace TMPro
{
    public partial class TMP_Text
    {
    }
}
