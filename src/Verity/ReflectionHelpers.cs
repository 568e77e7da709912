/*
 * Small reflection lookups: find a loaded type by its simple name, and read a bool property or
 * field without throwing.
 */
using System;
using System.Reflection;

namespace Verity
{
    public static class ReflectionHelpers
    {
        public static Type? FindType(string simpleName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // Assemblies whose types cannot be loaded are skipped; the first type with a
                // matching simple name in any other assembly wins.
                try { types = asm.GetTypes(); } catch { continue; }
                Type? t = Array.Find(types, x => x.Name == simpleName);
                if (t != null)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Returns null when obj is null, when no public member of that name has type bool, or when
        /// reading it throws. A property is checked before a field.
        /// </summary>
        public static bool? TryGetBool(object? obj, string memberName)
        {
            if (obj == null) return null;
            try
            {
                Type t = obj.GetType();
                PropertyInfo? p = t.GetProperty(memberName);
                if (p != null && p.PropertyType == typeof(bool))
                    return (bool)p.GetValue(obj)!;
                FieldInfo? f = t.GetField(memberName);
                if (f != null && f.FieldType == typeof(bool))
                    return (bool)f.GetValue(obj)!;
            }
            catch { }
            return null;
        }
    }
}
