// Stand-in for Unity's player loop: the game runner (and tests) step frames here; Reset drops every scene and object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class HostLoop
    {
        // Frames stepped so far, and a counter that moves at each phase (coroutines resume only in a phase that began after their yield).
        internal static long frame;
        internal static long tick;

        struct PendingDestroy
        {
            internal Object target;
            internal float time;
        }

        static readonly List<PendingDestroy> pendingDestroys = new List<PendingDestroy>();

        internal static void QueueDestroy(Object target, float time) => pendingDestroys.Add(new PendingDestroy { target = target, time = time });

        // One frame: time moves by one fixed step of real time (FixedUpdate runs once per fixed step the scaled clock made, none while timeScale is 0); scene loads finish; Start, FixedUpdate, Update, coroutines, particles, LateUpdate,
        // end-of-frame coroutines, then the destroys asked for this frame.
        public static void Step()
        {
            float fixedBefore = Time.fixedTime;
            Time.Advance(Time.fixedDeltaTime);
            int fixedSteps = Time.fixedDeltaTime > 0f ? (int)Math.Round((Time.fixedTime - fixedBefore) / Time.fixedDeltaTime) : 0;
            frame++;
            tick++;
            SceneManagement.SceneManager.ProcessPendingOperations();
            Lifecycle.RunPendingStarts();

            for (int i = 0; i < fixedSteps; i++)
            {
                tick++;
                foreach (var mb in Lifecycle.Behaviours())
                    if (mb.started && mb.isActiveAndEnabled) Lifecycle.Call(mb, mb.messages.FixedUpdate);
                Coroutines.ResumeFixedUpdate(tick);
                Lifecycle.RunPendingStarts();
            }

            tick++;
            foreach (var mb in Lifecycle.Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Lifecycle.Call(mb, mb.messages.Update);
            Coroutines.ResumeUpdate(frame);
            Lifecycle.RunPendingStarts();
            ParticleSystem.StepAll(Time.deltaTime);

            tick++;
            foreach (var mb in Lifecycle.Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Lifecycle.Call(mb, mb.messages.LateUpdate);

            tick++;
            Coroutines.ResumeEndOfFrame(tick);
            RunDestroys();
        }

        // Destroys whose time has come; destroys asked for by OnDestroy run in the same pass.
        static void RunDestroys()
        {
            while (true)
            {
                var due = pendingDestroys.Where(p => p.time <= Time.time).ToList();
                if (due.Count == 0) return;
                pendingDestroys.RemoveAll(p => p.time <= Time.time);
                foreach (var p in due)
                    if (p.target) p.target.DestroyNow();
            }
        }

        // Drops every scene and object: OnDisable and OnDestroy run for what is alive, then all registries start empty.
        public static void Reset()
        {
            foreach (var go in Object.LiveObjects(typeof(GameObject)).Cast<GameObject>().ToList())
                if (go && go.transform.parent == null) go.DestroyNow();
            foreach (var obj in Object.Live.Values.ToList()) obj.DestroyNow();
            Object.Live.Clear();
            pendingDestroys.Clear();
            Coroutines.Reset();
            Lifecycle.Reset();
            Networking.NetworkHost.Reset();
            SceneManagement.SceneManager.Reset();
            Physics.Reset();
        }
    }
}
