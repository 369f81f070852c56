/*
 * Extension helpers that read fields and properties and call methods by name through reflection,
 * on a type for static members or on an object for instance members. Lookups that match nothing
 * give null, so the following GetValue or Invoke throws NullReferenceException.
 */
using System;
using System.Reflection;
using Monocle;
using Microsoft.Xna.Framework;
using System.Runtime.Versioning;

namespace Bitsbolts
{
    internal static class ReflectExt
    {
        /// <summary>
        /// Finds public and non-public, static and instance members. Without FlattenHierarchy,
        /// static members inherited from base types are not found.
        /// </summary>
        private const BindingFlags AllBinding = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

        internal static string FullTypeName(this MethodBase method)
        {
            // ReflectedType is the type the method was obtained through; Load on Polygon gives
            // "Bitsbolts.Polygon.Load".
            return string.Format("{0}.{1}", method.ReflectedType.FullName, method.Name);
        }

        internal static string FullTypeName(this Type type)
        {
            return type.FullName;
        }
        
        internal static object GetStaticFieldValue(this Type type, string field)
        {
            return type.GetField(field, AllBinding).GetValue(null);
        }

        internal static object GetFieldValue(this object obj, string field)
        {
            // GetType gives the runtime type, so private fields declared only on a base class are
            // not found.
            return obj.GetType().GetField(field, AllBinding).GetValue(obj);
        }

        internal static object GetStaticPropertyValue(this Type type, string property)
        {
            return type.GetProperty(property, AllBinding).GetValue(null);
        }

        internal static object GetPropertyValue(this object obj, string property)
        {
            return obj.GetType().GetProperty(property, AllBinding).GetValue(obj);
        }

        internal static object InvokeStaticMethod(this Type type, string method, object[] args = null)
        {
            // GetMethod throws AmbiguousMatchException when the name has several overloads; a null
            // args array suits parameterless methods.
            return type.GetMethod(method, AllBinding).Invoke(null, args);
        }

        internal static object InvokeMethod(this object obj, string method, object[] args = null)
        {
            return obj.GetType().GetMethod(method, AllBinding).Invoke(obj, args);
        }
    }
}
