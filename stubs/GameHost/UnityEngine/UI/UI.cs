// Stand-in for UnityEngine.UI and the Canvas: UI components keep their settings; nothing is laid out or drawn.
namespace UnityEngine.UI
{
    // What UI elements that show something share.
    public abstract partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }

    public partial class Image : Graphic { }

    public partial class Button : MonoBehaviour
    {
        // What a click runs; nothing clicks here but the code that invokes it.
        public UnityEngine.Events.UnityEvent onClick { get; } = new UnityEngine.Events.UnityEvent();
    }
}

namespace UnityEngine
{
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        // Brings every canvas's layout up to date; nothing is laid out here.
        public static void ForceUpdateCanvases() { }
    }
}
