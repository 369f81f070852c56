// Stand-in for MonoMod, written for this project on top of Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MonoMod.Utils {
    public class DynamicData {
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> extra = new ConditionalWeakTable<object, Dictionary<string, object>>();
        private readonly object target;

        private DynamicData(object target) { this.target = target; }

        /// <summary>
        /// Each call builds a new DynamicData, unlike MonoMod, which reuses one per object; values
        /// set under unknown names still persist, since they live in the shared table keyed by the
        /// object.
        /// </summary>
        public static DynamicData For(object obj) => new DynamicData(obj);

        public T Get<T>(string name) {
            TryGet(name, out T value);
            return value;
        }

        public bool TryGet<T>(string name, out T value) {
            bool found = TryGet(name, out object obj);
            value = obj is T t ? t : default;
            return found;
        }

        public bool TryGet(string name, out object value) {
            MemberInfo member = Find(name);
            value = member is FieldInfo field ? field.GetValue(target) : (member as PropertyInfo)?.GetValue(target);
            return member != null || extra.GetOrCreateValue(target).TryGetValue(name, out value);
        }

        public void Set(string name, object value) {
            MemberInfo member = Find(name);
            if (member is FieldInfo field) field.SetValue(target, value);
            else if (member is PropertyInfo property) property.SetValue(target, value);
            else extra.GetOrCreateValue(target)[name] = value;
        }

        // An instance field or property of the object's type or of any base type.
        private MemberInfo Find(string name) {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType) {
                MemberInfo member = (MemberInfo)type.GetField(name, flags) ?? type.GetProperty(name, flags);
                if (member != null) return member;
            }
            return null;
        }
    }

    public static class Extensions {
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}
