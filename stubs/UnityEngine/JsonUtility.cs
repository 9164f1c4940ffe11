// Stand-in for the Unity engine (outside code): JSON over the serialized fields of a type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Writes and reads the public and [SerializeField] fields of [Serializable] types, in declaration
    /// order: strings, bools, numbers, enums (as numbers), arrays and lists, nested serializable types.
    /// A null string is written as "", a null array or list as [], a null nested object with its
    /// default values. On reading, unknown keys are ignored and missing keys keep their values.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            if (obj == null) return string.Empty;
            var json = new StringBuilder();
            WriteObject(json, obj, 0);
            return json.ToString();
        }

        public static T FromJson<T>(string json)
        {
            // Any type is created here, with or without a parameterless constructor, while Unity's
            // FromJson refuses types that derive from MonoBehaviour or ScriptableObject.
            var target = Create(typeof(T));
            Fill(target, ParseObject(json), 0);
            return (T)target;
        }

        private static JsonElement ParseObject(string json)
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("JSON must represent an object type.");
            }
            return document.RootElement.Clone();
        }

        /// <summary>The serialized fields, base class first, each in declaration order.</summary>
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new Stack<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Push(t);
            foreach (var t in chain)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(f => f.MetadataToken))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) continue;
                    if (!IsSupported(field.FieldType)) continue;
                    yield return field;
                }
            }
        }

        private static bool IsSupported(Type type)
        {
            var element = ElementType(type);
            if (element != null) return ElementType(element) == null && IsSupported(element);
            return IsValue(type) || IsSerializableObject(type);
        }

        private static bool IsValue(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type);

        private static bool IsNumber(Type type) =>
            type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
            type == typeof(sbyte) || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) ||
            type == typeof(float) || type == typeof(double);

        /// <summary>
        /// Types deriving from UnityEngine.Object count as unsupported, so fields referring to them
        /// are left out of the JSON, while Unity writes such references as an instance ID.
        /// </summary>
        private static bool IsSerializableObject(Type type) =>
            (type.IsClass || (type.IsValueType && !type.IsPrimitive && !type.IsEnum)) && !type.IsAbstract &&
            type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(type);

        /// <summary>The element type of an array or List&lt;T&gt;, else null.</summary>
        private static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        private static object Create(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        // ------------------------------------------------------------------ writing

        private static void WriteObject(StringBuilder json, object obj, int depth)
        {
            json.Append('{');
            if (depth <= MaxDepth)
            {
                var first = true;
                foreach (var field in SerializedFields(obj.GetType()))
                {
                    if (!first) json.Append(',');
                    first = false;
                    WriteString(json, field.Name);
                    json.Append(':');
                    WriteValue(json, field.GetValue(obj), field.FieldType, depth + 1);
                }
            }
            json.Append('}');
        }

        private static void WriteValue(StringBuilder json, object value, Type type, int depth)
        {
            var element = ElementType(type);
            if (element != null)
            {
                json.Append('[');
                if (value != null)
                {
                    var first = true;
                    foreach (var item in (IEnumerable)value)
                    {
                        if (!first) json.Append(',');
                        first = false;
                        WriteValue(json, item, element, depth);
                    }
                }
                json.Append(']');
            }
            else if (type == typeof(string))
            {
                WriteString(json, (string)value ?? string.Empty);
            }
            else if (type == typeof(bool))
            {
                json.Append((bool)value ? "true" : "false");
            }
            else if (type.IsEnum)
            {
                json.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (type == typeof(float))
            {
                json.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (type == typeof(double))
            {
                json.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (IsNumber(type))
            {
                json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else
            {
                WriteObject(json, value ?? Create(type), depth);
            }
        }

        private static void WriteString(StringBuilder json, string text)
        {
            json.Append('"');
            foreach (var c in text)
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    case '\b': json.Append("\\b"); break;
                    case '\f': json.Append("\\f"); break;
                    default:
                        if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4"));
                        else json.Append(c);
                        break;
                }
            }
            json.Append('"');
        }

        // ------------------------------------------------------------------ reading

        /// <summary>Sets each field whose key is present; a null or mismatched value leaves the field as it was.</summary>
        private static void Fill(object target, JsonElement source, int depth)
        {
            if (depth > MaxDepth) return;
            foreach (var field in SerializedFields(target.GetType()))
            {
                if (!source.TryGetProperty(field.Name, out var value)) continue;
                if (TryRead(value, field.FieldType, field.GetValue(target), depth + 1, out var result)) field.SetValue(target, result);
            }
        }

        private static bool TryRead(JsonElement value, Type type, object existing, int depth, out object result)
        {
            result = null;
            var element = ElementType(type);
            if (element != null)
            {
                if (value.ValueKind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (var item in value.EnumerateArray())
                {
                    items.Add(TryRead(item, element, null, depth, out var read) ? read : Default(element));
                }
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Count);
                    for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    result = array;
                }
                else
                {
                    var list = (IList)Create(type);
                    foreach (var item in items) list.Add(item);
                    result = list;
                }
                return true;
            }
            switch (value.ValueKind)
            {
                case JsonValueKind.String when type == typeof(string):
                    result = value.GetString();
                    return true;
                case JsonValueKind.True or JsonValueKind.False when type == typeof(bool):
                    result = value.GetBoolean();
                    return true;
                case JsonValueKind.Number when type.IsEnum:
                    result = Enum.ToObject(type, value.TryGetInt64(out var enumValue) ? enumValue : (long)value.GetDouble());
                    return true;
                case JsonValueKind.Number when type == typeof(float) || type == typeof(double):
                    result = Convert.ChangeType(value.GetDouble(), type, CultureInfo.InvariantCulture);
                    return true;
                case JsonValueKind.Number when IsNumber(type):
                    result = value.TryGetInt64(out var whole)
                        ? Convert.ChangeType(whole, type, CultureInfo.InvariantCulture)
                        : Convert.ChangeType(Math.Truncate(value.GetDouble()), type, CultureInfo.InvariantCulture);
                    return true;
                case JsonValueKind.Object when IsSerializableObject(type):
                    result = existing ?? Create(type);
                    Fill(result, value, depth);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>An array item that can't be read: a default value, a fresh object for serializable types.</summary>
        private static object Default(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            return type.IsValueType || IsSerializableObject(type) ? Create(type) : null;
        }
    }
}
