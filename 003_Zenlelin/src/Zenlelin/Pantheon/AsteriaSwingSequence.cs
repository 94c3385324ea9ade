/*
 * Alternates on each TakeNext call, returning false first, then true, then false again.
 */
using UnityEngine;

namespace Zenlelin.Pantheon;

internal sealed class AsteriaSwingSequence : MonoBehaviour
{
    private bool nextBackhand;
    internal bool TakeNext() { bool value = nextBackhand; nextBackhand = !nextBackhand; return value; }
}
