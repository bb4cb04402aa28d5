using System;
using System.Reflection;

namespace FlorenceSuit;

/// <summary>Reflection reads and calls on objects whose types are not referenced at compile time.</summary>
public static class FlorenceRuntimeMembers
{
    const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Reads an instance field, public or not, from the type or its bases; a missing or null field
    /// falls back to a readable property of the same name. A null object reads as null.
    /// </summary>
    public static object Read(object o, string name)
    {
        if (o is null || string.IsNullOrEmpty(name)) return null;
        for (var type = o.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, Flags);
            if (field == null) continue;
            var value = field.GetValue(o);
            if (value is not null) return value;
            break;
        }
        for (var type = o.GetType(); type != null; type = type.BaseType)
        {
            var property = type.GetProperty(name, Flags);
            if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null)
                return property.GetValue(o, null);
        }
        return null;
    }

    /// <summary>True only when the member's value is a T.</summary>
    public static bool TryRead<T>(object o, string name, out T value)
    {
        if (Read(o, name) is T typed) { value = typed; return true; }
        value = default;
        return false;
    }

    /// <summary>Invokes an instance method taking one string; null when the object or method is missing.</summary>
    public static object CallString(object o, string method, string argument)
    {
        if (o is null || string.IsNullOrEmpty(method)) return null;
        for (var type = o.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetMethod(method, Flags, null, new[] { typeof(string) }, null);
            if (info != null) return info.Invoke(o, new object[] { argument });
        }
        return null;
    }
}
