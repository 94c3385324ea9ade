// Stand-in for Unity's coroutine scheduler: runs each coroutine to its next yield and resumes it in the frame phase its yield instruction names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class Coroutines
    {
        internal enum Wait { None, NextFrame, Seconds, Realtime, FixedUpdate, EndOfFrame, Coroutine, AsyncOperation }

        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        // Runs the innermost enumerator until it yields something to wait for; a yielded IEnumerator runs nested at once.
        static void Advance(Coroutine co)
        {
            co.wait = Wait.None;
            co.waitTarget = null;
            while (!co.finished)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    Finish(co);
                    return;
                }
                if (co.finished) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                co.yieldFrame = HostLoop.frame;
                co.yieldTick = HostLoop.tick;
                switch (current)
                {
                    case null:
                        co.wait = Wait.NextFrame;
                        return;
                    case WaitForSeconds seconds:
                        co.wait = Wait.Seconds;
                        co.resumeTime = Time.time + seconds.seconds;
                        return;
                    case WaitForSecondsRealtime realtime:
                        co.wait = Wait.Realtime;
                        co.resumeTime = Time.realtimeSinceStartup + realtime.waitTime;
                        return;
                    case WaitForFixedUpdate _:
                        co.wait = Wait.FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        co.wait = Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        if (other.finished) continue;
                        (other.waiters ??= new List<Coroutine>()).Add(co);
                        co.wait = Wait.Coroutine;
                        co.waitTarget = other;
                        return;
                    case AsyncOperation operation:
                        co.wait = Wait.AsyncOperation;
                        co.waitTarget = operation;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        co.wait = Wait.NextFrame;
                        return;
                }
            }
        }

        // Ends the coroutine; whoever waits on it goes on at once.
        static void Finish(Coroutine co)
        {
            if (co.finished) return;
            co.finished = true;
            running.Remove(co);
            if (co.waiters == null) return;
            var waiters = co.waiters;
            co.waiters = null;
            foreach (var waiter in waiters)
                if (!waiter.finished && waiter.wait == Wait.Coroutine && waiter.waitTarget == co) Advance(waiter);
        }

        internal static void Stop(Coroutine co) => Finish(co);

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in running.Where(c => c.owner == (object)owner && c.routine == routine).ToList()) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.Where(c => ReferenceEquals(c.owner, owner)).ToList()) Finish(co);
        }

        // After FixedUpdate: coroutines that yielded WaitForFixedUpdate before this phase began.
        internal static void ResumeFixedUpdate(long phaseTick)
        {
            foreach (var co in running.ToArray())
                if (!co.finished && co.wait == Wait.FixedUpdate && co.yieldTick < phaseTick) Advance(co);
        }

        // After Update: null, WaitForSeconds(Realtime) and AsyncOperation waits yielded in an earlier frame.
        internal static void ResumeUpdate(long frame)
        {
            foreach (var co in running.ToArray())
            {
                if (co.finished || co.yieldFrame >= frame) continue;
                bool ready = co.wait switch
                {
                    Wait.NextFrame => true,
                    Wait.Seconds => Time.time + 1e-5f >= co.resumeTime,
                    Wait.Realtime => Time.realtimeSinceStartup + 1e-5f >= co.resumeTime,
                    Wait.AsyncOperation => ((AsyncOperation)co.waitTarget).isDone,
                    _ => false,
                };
                if (ready) Advance(co);
            }
        }

        // At the end of the frame: coroutines that yielded WaitForEndOfFrame before this phase began.
        internal static void ResumeEndOfFrame(long phaseTick)
        {
            foreach (var co in running.ToArray())
                if (!co.finished && co.wait == Wait.EndOfFrame && co.yieldTick < phaseTick) Advance(co);
        }

        internal static void Reset() => running.Clear();
    }
}
