// Stand-in for the Unity engine: Text.
namespace UnityEngine.UI
{
    public partial class Text : Graphic
    {
        /// <summary>
        /// Null stays null here; Unity's setter stores an empty string instead.
        /// </summary>
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }
}
