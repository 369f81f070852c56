/*
 * Registers entity and component types with Monocle's Tracker at runtime by editing its static
 * tables. TrackedEntityTypes maps a concrete type to the tracked types it is listed under, and
 * StoredEntityTypes holds the tracked types themselves; the component tables mirror this. When
 * inherited is set, every non-abstract subclass found in any loaded assembly is also mapped to the
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Monocle;
using Celeste.Mod;
using System.Reflection;

namespace Bitsbolts {
    static class MonocleExt {
        internal static void TrackEntity<T>(bool inherited = false) where T : Entity {
            TrackEntity(typeof(T), inherited);
        }
        internal static void TrackEntity(Type type, bool inherited = false) {
            // Non-Entity types are rejected before any Tracker table is touched.
            if (!typeof(Entity).IsAssignableFrom(type)) {
                throw new Exception($"Type {ReflectExt.FullTypeName(type)} does not inherit from Monocle.Entity!");
            }
            // An already stored type is skipped entirely. Repeat calls add no duplicates, and a
            // later call with inherited set adds no subclasses.
            if (Tracker.StoredEntityTypes.Contains(type)) {
                return;
            }
            Logger.Log("Bitsbolts.MonocleExt", $"Adding entity type {ReflectExt.FullTypeName(type)} to tracker.");

            // Only concrete types map to themselves, but abstract types are still recorded in
            // StoredEntityTypes.
            if (!type.IsAbstract) {
                if (!Tracker.TrackedEntityTypes.ContainsKey(type)) {
                    Tracker.TrackedEntityTypes.Add(type, new List<Type>());
                }
                Tracker.TrackedEntityTypes[type].Add(type);
            }
            Tracker.StoredEntityTypes.Add(type);
            if (inherited) {
                // EnumerateSubclasses yields an IEnumerator, so Enumerable() wraps it for foreach.
                foreach (Type subtype in EnumerateSubclasses(type).Enumerable()) {
                    if (!subtype.IsAbstract) {
                        if (!Tracker.TrackedEntityTypes.ContainsKey(subtype)) {
                            Tracker.TrackedEntityTypes.Add(subtype, new List<Type>());
                        }
                        Tracker.TrackedEntityTypes[subtype].Add(type);
                    }
                }
            }
        }
        internal static void TrackComponent<T>(bool inherited = false) where T : Component {
            TrackComponent(typeof(T), inherited);
        }
        /// <summary>
        /// Mirrors TrackEntity step for step, using the component tables.
        /// </summary>
        internal static void TrackComponent(Type type, bool inherited = false) {
            if (!typeof(Component).IsAssignableFrom(type)) {
                throw new Exception($"Type {ReflectExt.FullTypeName(type)} does not inherit from Monocle.Component!");
            }
            if (Tracker.StoredComponentTypes.Contains(type)) {
                return;
            }
            Logger.Log("Bitsbolts.MonocleExt", $"Adding component type {ReflectExt.FullTypeName(type)} to tracker.");

            if (!type.IsAbstract) {
                if (!Tracker.TrackedComponentTypes.ContainsKey(type)) {
                    Tracker.TrackedComponentTypes.Add(type, new List<Type>());
                }
                Tracker.TrackedComponentTypes[type].Add(type);
            }
            Tracker.StoredComponentTypes.Add(type);
            if (inherited) {
                foreach (Type subtype in EnumerateSubclasses(type).Enumerable()) {
                    if (!subtype.IsAbstract) {
                        if (!Tracker.TrackedComponentTypes.ContainsKey(subtype)) {
                            Tracker.TrackedComponentTypes.Add(subtype, new List<Type>());
                        }
                        Tracker.TrackedComponentTypes[subtype].Add(type);
                    }
                }
            }
        }

        /// <summary>
        /// Yields direct and indirect subclasses but not the type itself, scanning each loaded
        /// assembly in turn.
        /// </summary>
        static IEnumerator<Type> EnumerateSubclasses(Type type) {
            // Searches every loaded assembly, so subclasses defined in mods are covered too.
            foreach (Type subtype in AppDomain.CurrentDomain.GetAssemblies().SelectMany(asm => asm.GetTypesSafe())) {
                if (type != subtype && type.IsAssignableFrom(subtype))
                    yield return subtype;
            }
        }
    }
}
