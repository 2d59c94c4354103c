using System;
using System.Reflection;

namespace ODMAManagedArx
{
    /// <summary>
    /// Reads and writes members by name, public or not, declared on the object's type or a base type.
    /// </summary>
    internal static class Reflection
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static object GetProperty(object obj, string name)
        {
            return FindProperty(obj.GetType(), name)?.GetValue(obj);
        }

        public static void SetProperty(object obj, string name, object value)
        {
            FindProperty(obj.GetType(), name)?.SetValue(obj, value);
        }

        public static object GetField(object obj, string name)
        {
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field.GetValue(obj);
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (property != null)
                    return property;
            }
            return null;
        }
    }
}
