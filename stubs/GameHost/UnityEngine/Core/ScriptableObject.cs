// Stand-in for UnityEngine's ScriptableObject: a data object made in code; Awake and OnEnable run when it is created, as in Unity.
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (var message in new[] { "Awake", "OnEnable" })
            {
                var method = Lifecycle.Find(type, message);
                if (method == null) continue;
                try
                {
                    method.Invoke(instance, null);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException ?? e);
                }
            }
            return instance;
        }
    }
}
