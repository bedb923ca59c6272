// Stand-in for the TextMesh Pro package: TMP_Text.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }
}
