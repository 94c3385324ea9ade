// Stand-in for Unity's Instantiate: copies a GameObject hierarchy with its components field by field, remapping references inside the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        /// <summary>
        /// Nested copies stop at ten levels: a deeper list, array, struct or [Serializable] class
        /// field is not set and keeps the value the copy already had, in line with Unity's
        /// serialization depth limit of ten.
        /// </summary>
        const int MaxDepth = 10;

        internal static Object CloneHierarchy(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var sourceRoot = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var cloneRoot = CopyTree(sourceRoot, null, map);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component && !(pair.Key is Transform && pair.Key.GetType() == typeof(Transform)))
                    CopyFields(pair.Key, pair.Value, map, 0);
            cloneRoot.name = sourceRoot.name + "(Clone)";

            var source = sourceRoot.transform;
            var t = cloneRoot.transform;
            t.localScale = source.localScale;
            t.rotation = rotation ?? source.rotation;
            t.position = position ?? source.position;
            if (!(parent is null)) t.SetParent(parent, worldPositionStays);
            cloneRoot.SetActive(sourceRoot.activeSelf);
            return map[original];
        }

        // Builds the copy of one GameObject and its children, kept inactive (its root) so that no message runs before the fields are in.
        static GameObject CopyTree(GameObject source, GameObject parentClone, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.transform.GetType(), source.name, parentClone is null);
            go.isPrefabAsset = false;
            go.activeSelfFlag = !(parentClone is null) && source.activeSelfFlag;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            map[source.transform] = go.transform;
            var st = source.transform;
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            if (!(parentClone is null)) parentClone.transform.AdoptChild(go.transform);
            foreach (var component in source.components)
            {
                if (component is Transform || component.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Behaviour b) ((Behaviour)copy).enabledFlag = b.enabledFlag;
                copy.Attach(go);
                map[component] = copy;
            }
            foreach (var child in source.transform.children)
                if (!child.gameObject.destroyed) CopyTree(child.gameObject, go, map);
            return go;
        }

        // A copy of an object that is no GameObject or component (a ScriptableObject, material, mesh, ...): a new object with the same fields.
        internal static Object CloneAsset(Object original)
        {
            var clone = original.CloneShallow();
            CopyFields(original, clone, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), 0);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        static bool IsEngineBase(Type t)
            => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(object);

        // Copies the serialized fields: for the plug-ins' types the public and [SerializeField] ones, for the stand-in's own types
        // every field not marked [NonSerialized] (they stand for the engine's native data).
        static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            for (var t = source.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
            {
                bool host = t.Assembly == typeof(Object).Assembly;
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue;
                    if (!host && (field.IsInitOnly || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false)))) continue;
                    if (TryCopy(field.GetValue(source), field.FieldType, map, host, depth, out var copy)) field.SetValue(target, copy);
                }
            }
        }

        // The copy of one serialized value: references into the cloned hierarchy are remapped, arrays, lists and
        // [Serializable] classes are copied deeply; other references (delegates, dictionaries, ...) are not serialized and stay as the copy made them.
        static bool TryCopy(object value, Type declared, Dictionary<Object, Object> map, bool host, int depth, out object copy)
        {
            copy = null;
            // A null reference field is copied as null here, whereas Unity's Instantiate gives a
            // null field of a [Serializable] class type a new default instance and a null array or
            // list field an empty one.
            if (value == null) return !declared.IsValueType && !typeof(Delegate).IsAssignableFrom(declared);
            if (value is Object obj)
            {
                copy = map.TryGetValue(obj, out var mapped) ? mapped : obj;
                return true;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal)
            {
                copy = value;
                return true;
            }
            if (value is Delegate || depth >= MaxDepth) return false;
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                var source = (Array)value;
                var elementType = type.GetElementType();
                var array = Array.CreateInstance(elementType, source.Length);
                for (int i = 0; i < source.Length; i++)
                    if (TryCopy(source.GetValue(i), elementType, map, host, depth + 1, out var element)) array.SetValue(element, i);
                copy = array;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var elementType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    list.Add(TryCopy(item, elementType, map, host, depth + 1, out var element) ? element : (elementType.IsValueType ? Activator.CreateInstance(elementType) : null));
                copy = list;
                return true;
            }
            // Every struct value is copied here, including its private and non-serialized fields
            // and structs without [Serializable]; Unity copies only the serialized fields of
            // [Serializable] structs.
            if (type.IsValueType)
            {
                // The boxed value is already a copy; a struct holding references gets them remapped in a fresh copy.
                if (HasReferenceFields(type))
                {
                    var boxed = CopyStruct(value);
                    CopyFields(value, boxed, map, depth + 1);
                    copy = boxed;
                }
                else copy = value;
                return true;
            }
            if (type.IsSerializable && !type.IsAbstract && !(value is IDictionary))
            {
                var instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
                CopyAllFields(value, instance, map, host, depth + 1);
                copy = instance;
                return true;
            }
            return false;
        }

        static object CopyStruct(object value)
        {
            var boxed = RuntimeHelpers.GetUninitializedObject(value.GetType());
            foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(boxed, field.GetValue(value));
            return boxed;
        }

        static bool HasReferenceFields(Type type)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.FieldType.IsPrimitive && !field.FieldType.IsEnum) return true;
            return false;
        }

        // A [Serializable] class or struct: its fields by the same rule as the component that holds it.
        static void CopyAllFields(object source, object target, Dictionary<Object, Object> map, bool host, int depth)
        {
            for (var t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue;
                    // Unlike CopyFields, this also copies readonly fields; Unity does not
                    // serialize them, so after Instantiate they keep what the new instance's
                    // constructor set.
                    bool serialized = host || field.IsPublic || field.IsDefined(typeof(SerializeField), false);
                    var value = field.GetValue(source);
                    if (serialized && TryCopy(value, field.FieldType, map, host, depth, out var copy)) field.SetValue(target, copy);
                }
        }
    }
}
