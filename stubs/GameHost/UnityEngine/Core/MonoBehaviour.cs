// Stand-in for UnityEngine's MonoBehaviour and Coroutine: the script base whose messages the frame loop calls by reflection, and its coroutines.
using System.Collections;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        // Start has run.
        internal bool started;
        // Position in the update order (DefaultExecutionOrder, then creation).
        internal long updateSequence;
        // The Unity messages its type declares.
        internal Lifecycle.Messages messages;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.ArgumentNullException(nameof(routine));
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) Coroutines.Stop(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null) Coroutines.Stop(this, routine);
        }

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    // A running coroutine: a stack of nested enumerators and what the innermost one waits for.
    public sealed partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal bool finished;
        internal Coroutines.Wait wait;
        internal object waitTarget;
        internal float resumeTime;
        internal long yieldFrame;
        internal long yieldTick;
        internal System.Collections.Generic.List<Coroutine> waiters;

        internal Coroutine() { }
    }
}
