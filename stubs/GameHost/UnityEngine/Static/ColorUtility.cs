// Stand-in for UnityEngine's ColorUtility: the plug-ins only alias the name (using ColorUtility = UnityEngine.ColorUtility) and call nothing on it.
namespace UnityEngine
{
    public static partial class ColorUtility
    {
    }
}
