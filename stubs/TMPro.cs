// Stand-in for TextMesh Pro: plain holders of a text and its look.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { TopLeft, MidlineLeft, MidlineRight }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
    }
}
