// Stand-in for UnityEngine's JsonUtility: real JSON of the serializable fields (public or [SerializeField], not
// [NonSerialized] or readonly) of plain [Serializable] classes and structs, scripts and assets; references to
// engine objects are written as {"instanceID": id} and read back for objects this class has written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        // Nesting deeper than this is not followed, which also ends self-referencing types.
        const int MaxDepth = 10;

        static readonly Dictionary<int, WeakReference<Object>> written = new Dictionary<int, WeakReference<Object>>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(writer, obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            Type type = typeof(T);
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            if (!string.IsNullOrEmpty(json))
            {
                // Malformed JSON throws System.Text.Json's JsonException here, where Unity throws
                // an ArgumentException reporting a JSON parse error.
                using var document = JsonDocument.Parse(json);
                target = ReadObject(document.RootElement, target, type, 0);
            }
            return (T)target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite.GetType().IsValueType)
                throw new ArgumentException("Cannot overwrite a boxed value type; use FromJson.", nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using var document = JsonDocument.Parse(json);
            ReadObject(document.RootElement, objectToOverwrite, objectToOverwrite.GetType(), 0);
        }

        // The fields written for a type, base classes first, each class in declaration order. The engine's own
        // object classes (UnityEngine.Object, Component, MonoBehaviour, ...) contribute none.
        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (t.Namespace == "UnityEngine" && typeof(Object).IsAssignableFrom(t)) break;
                chain.Add(t);
            }
            chain.Reverse();
            foreach (Type t in chain)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(f => f.MetadataToken))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (IsSerializable(field.FieldType)) yield return field;
                }
        }

        static bool IsSerializable(Type type)
        {
            if (IsLeaf(type) || typeof(Object).IsAssignableFrom(type)) return true;
            Type element = ElementType(type);
            if (element != null) return ElementType(element) == null && IsSerializable(element);
            return IsComposite(type);
        }

        static bool IsLeaf(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string);

        static bool IsComposite(Type type) =>
            type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !type.IsGenericTypeDefinition && !typeof(IEnumerable).IsAssignableFrom(type);

        static Type ElementType(Type type)
        {
            if (type.IsArray && type.GetArrayRank() == 1) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        static void WriteObject(Utf8JsonWriter writer, object value, int depth)
        {
            writer.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (FieldInfo field in SerializedFields(value.GetType()))
                {
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.FieldType, field.GetValue(value), depth + 1);
                }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, Type type, object value, int depth)
        {
            if (type == typeof(string)) writer.WriteStringValue((string)value ?? "");
            else if (type == typeof(bool)) writer.WriteBooleanValue((bool)value);
            else if (type == typeof(float)) WriteReal(writer, (float)value);
            else if (type == typeof(double)) WriteReal(writer, (double)value);
            else if (type == typeof(char)) writer.WriteNumberValue((char)value);
            else if (type.IsEnum || type.IsPrimitive)
            {
                object number = type.IsEnum ? Convert.ChangeType(value, Enum.GetUnderlyingType(type)) : value;
                if (number is ulong big) writer.WriteNumberValue(big);
                else writer.WriteNumberValue(Convert.ToInt64(number));
            }
            else if (typeof(Object).IsAssignableFrom(type))
            {
                var reference = value as Object;
                int id = 0;
                if (!ReferenceEquals(reference, null))
                {
                    id = reference.GetInstanceID();
                    written[id] = new WeakReference<Object>(reference);
                }
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", id);
                writer.WriteEndObject();
            }
            else if (ElementType(type) is Type element)
            {
                writer.WriteStartArray();
                if (value != null)
                    foreach (object item in (IEnumerable)value) WriteValue(writer, element, item, depth);
                writer.WriteEndArray();
            }
            // A missing nested object is written as its default, as it would be created on reading.
            else WriteObject(writer, value ?? RuntimeHelpers.GetUninitializedObject(type), depth);
        }

        // Not-a-number and infinities have no JSON number form: they are written as strings.
        static void WriteReal(Utf8JsonWriter writer, double value)
        {
            if (double.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteStringValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        static void WriteReal(Utf8JsonWriter writer, float value)
        {
            if (float.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteStringValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Sets the fields named in 'element' on 'target' and returns it (a copy, for structs).
        static object ReadObject(JsonElement element, object target, Type type, int depth)
        {
            if (element.ValueKind != JsonValueKind.Object || depth > MaxDepth) return target;
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (!element.TryGetProperty(field.Name, out JsonElement property)) continue;
                field.SetValue(target, ReadValue(property, field.FieldType, field.GetValue(target), depth + 1));
            }
            return target;
        }

        static object ReadValue(JsonElement element, Type type, object current, int depth)
        {
            try
            {
                if (type == typeof(string)) return element.ValueKind == JsonValueKind.String ? element.GetString() : current;
                if (type == typeof(bool)) return element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False ? element.GetBoolean() : current;
                if (type == typeof(float) || type == typeof(double))
                {
                    double real = element.ValueKind == JsonValueKind.String
                        ? double.Parse(element.GetString(), System.Globalization.CultureInfo.InvariantCulture)
                        : element.GetDouble();
                    return type == typeof(float) ? (object)(float)real : real;
                }
                if (type.IsEnum) return Enum.ToObject(type, element.GetInt64());
                if (type == typeof(ulong)) return element.GetUInt64();
                if (type.IsPrimitive) return Convert.ChangeType(element.GetInt64(), type);
            }
            catch (Exception error) when (error is FormatException || error is InvalidOperationException || error is OverflowException)
            {
                return current;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("instanceID", out JsonElement id)) return current;
                return written.TryGetValue(id.GetInt32(), out var reference) && reference.TryGetTarget(out Object found) && type.IsInstanceOfType(found) ? found : null;
            }
            if (ElementType(type) is Type elementType)
            {
                if (element.ValueKind != JsonValueKind.Array) return current;
                var items = new List<object>();
                foreach (JsonElement item in element.EnumerateArray())
                    items.Add(ReadValue(item, elementType, NewValue(elementType), depth));
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            return ReadObject(element, current ?? NewValue(type), type, depth);
        }

        static object NewValue(Type type)
        {
            if (type == typeof(string) || typeof(Object).IsAssignableFrom(type) || ElementType(type) != null) return null;
            if (type.IsValueType) return Activator.CreateInstance(type);
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
