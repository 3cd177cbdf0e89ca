// Stand-in for Unity's UI module: plain holders of what the plug-in sets.
namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
    }

    public class Graphic : Behaviour
    {
        public Color color = new(1f, 1f, 1f);
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}
