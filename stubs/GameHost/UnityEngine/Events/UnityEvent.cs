// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvents that call their persistent listeners (a target and a method name, as a prefab would carry them) and then those added in code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [Serializable]
        internal sealed class PersistentCall
        {
            internal Object target;
            internal string methodName;
        }

        // The stand-in's assets carry no serialized listeners; the stand-in parts that build a game object add them here.
        internal readonly List<PersistentCall> persistentCalls = new List<PersistentCall>();

        internal void AddPersistentListener(Object target, string methodName) => persistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        public int GetPersistentEventCount() => persistentCalls.Count;

        public string GetPersistentMethodName(int index) => persistentCalls[index].methodName;

        public Object GetPersistentTarget(int index) => persistentCalls[index].target;

        // Calls each persistent listener's method on its target: one taking the event's arguments, or none.
        private protected void InvokePersistent(object[] args, Type[] argTypes)
        {
            foreach (var call in persistentCalls.ToArray())
            {
                if (!call.target) continue;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var type = call.target.GetType();
                var method = type.GetMethod(call.methodName, flags, null, argTypes, null);
                if (method != null) method.Invoke(call.target, args);
                else type.GetMethod(call.methodName, flags, null, Type.EmptyTypes, null)?.Invoke(call.target, null);
            }
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void Invoke() => InvokePersistent(null, Type.EmptyTypes);
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 }, new[] { typeof(T0) });
            foreach (var call in listeners.ToArray()) call(arg0);
        }
    }
}
