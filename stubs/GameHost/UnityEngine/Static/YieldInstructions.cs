// Stand-in for UnityEngine's coroutine yield instructions: markers that the host loop's coroutine scheduler reads.
namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    // Resumes once Time.time has moved on by 'seconds' from the yield.
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Resumes once Time.realtimeSinceStartup has moved on by 'waitTime' from the yield.
    public partial class WaitForSecondsRealtime
    {
        internal readonly float waitTime;

        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }
}
