using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace JalteTia.Core.Entities;

/// <summary>
/// The reflected field set of an <see cref="Entity"/> type, cached: two entities of one type
/// (the common case) share a single <see cref="FieldInfo"/> array.
/// </summary>
internal static class EntityProperties
{
    /// <summary>
    /// The cache is built lazily and is thread-safe. GetOrAdd may run the factory more than once
    /// under contention, but only one array is kept per type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, FieldInfo[]> Cache = new ConcurrentDictionary<Type, FieldInfo[]>();

    /// <summary>All instance fields of <paramref name="type"/>, its own first, then each base class's.</summary>
    public static FieldInfo[] Of(Type type) => Cache.GetOrAdd(type, static t =>
    {
        var fields = new List<FieldInfo>();
        // DeclaredOnly is applied at each level so that private fields of base classes, such as
        // Entity's own fields, are included. The walk stops before System.Object.
        for (var cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
            fields.AddRange(cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        return [.. fields];
    });
}
