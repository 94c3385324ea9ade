// Stand-in for UnityEngine's Random: the plug-ins only alias the name (using Random = UnityEngine.Random) and call nothing on it.
namespace UnityEngine
{
    public static partial class Random
    {
    }
}
