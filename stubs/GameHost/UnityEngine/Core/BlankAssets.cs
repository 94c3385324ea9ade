// Stand-in for loading a game asset: the assets are not here, so a load hands out a blank object of the asked type named after its key.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class BlankAssets
    {
        // GameObject: a new inactive prefab-like object; a component type: such an object carrying that component;
        // a ScriptableObject: a new instance; any other object: a new instance made as plainly as its type allows.
        internal static Object Create(Type type, string key)
        {
            string name = key ?? "";
            if (type == typeof(GameObject) || type == typeof(Object)) return GameObject.NewPrefab(name);
            if (typeof(Component).IsAssignableFrom(type))
            {
                var prefab = GameObject.NewPrefab(name);
                return type == typeof(Transform) ? prefab.transform : prefab.AddComponent(type);
            }
            Object asset;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) asset = ScriptableObject.CreateInstance(type);
            else asset = Construct(type);
            asset.name = name;
            return asset;
        }

        static Object Construct(Type type)
        {
            var ctors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(c => c.GetParameters().Length);
            foreach (var ctor in ctors)
            {
                var args = ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                try
                {
                    return (Object)ctor.Invoke(args);
                }
                catch (TargetInvocationException)
                {
                }
            }
            var blank = (Object)RuntimeHelpers.GetUninitializedObject(type);
            typeof(Object).GetConstructor(Type.EmptyTypes).Invoke(blank, null);
            return blank;
        }
    }
}
