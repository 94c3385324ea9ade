// Stand-in for LeTai's TranslucentImageSource: the camera-side blur source of translucent UI; nothing is blurred.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LeTai.Asset.TranslucentImage
{
    public partial class TranslucentImageSource : MonoBehaviour
    {
        // A hook target: the plug-ins detour it to keep the blur off.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnable() { }
    }
}
