/*
 * Marker attributes tag static lifecycle methods, and a dispatcher finds and calls them by
 * reflection. A caller passes one marker type to DispatchAttr, which invokes each static method in
 * this assembly that carries that marker.
 */
using System;
using System.Reflection;
using Celeste.Mod;

namespace Bitsbolts {
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    class OnLoad : Attribute {

    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    class OnLoadContent : Attribute {

    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    class OnInitialize : Attribute {

    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    class OnUnload : Attribute {

    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    class OnPrepareMapDataProcessors : Attribute {

    }

    static class Attributes {
        /// <summary>
        /// Every match is invoked with args as its argument list, so all methods marked with one
        /// attribute must accept the same arguments. The break stops a method from running more
        /// than once per dispatch.
        /// </summary>
        internal static void DispatchAttr(Type dispatchAttr, params object[] args) {
            foreach (Type t in typeof(Attributes).Assembly.GetTypesSafe()) {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)) {
                    foreach (CustomAttributeData attrData in method.CustomAttributes) {
                        if (attrData.AttributeType == dispatchAttr) {
                            method.Invoke(null, args);
                            break;
                        }
                    }
                }
            }
        }
    }
}
