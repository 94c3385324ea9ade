// Stand-in for UnityEngine's coroutine yield instructions. The timed waits are also enumerators that keep
// waiting until their time has passed (counted from the first step after each yield), so a scheduler can
// run them as nested coroutines; the others are markers for the host loop.
using System.Collections;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction, IEnumerator
    {
        internal readonly float seconds;
        float resumeAt;
        bool waiting;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext()
        {
            if (!waiting)
            {
                waiting = true;
                resumeAt = Time.time + seconds;
            }
            if (Time.time < resumeAt) return true;
            waiting = false;
            return false;
        }

        void IEnumerator.Reset() => waiting = false;
    }

    public partial class WaitForSecondsRealtime : IEnumerator
    {
        internal readonly float seconds;
        float resumeAt;
        bool waiting;

        public WaitForSecondsRealtime(float time) { seconds = time; }

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext()
        {
            if (!waiting)
            {
                waiting = true;
                resumeAt = Time.realtimeSinceStartup + seconds;
            }
            if (Time.realtimeSinceStartup < resumeAt) return true;
            waiting = false;
            return false;
        }

        void IEnumerator.Reset() => waiting = false;
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }
}
