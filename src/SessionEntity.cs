using Celeste;
using Celeste.Mod;
using Monocle;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bitsbolts {
    /// <summary>
    /// Code to restore entities stored in the session when a level is loaded.
    /// </summary>
    public static class SessionEntity {

        /// <summary>
        /// Keyed by the name stored with each session entry. Filled once in Initialize and read by
        /// Restore.
        /// </summary>
        internal static Dictionary<string, Restorer> Restorers = new Dictionary<string, Restorer>();
        internal delegate Entity RestoreCtor(EntityID id, object data, string name);
        internal struct Restorer {
            internal RestoreCtor Func;
            internal bool LoaderOnly;
            internal Type DataType;
        }

        [OnLoad]
        public static void Load() {
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
        }

        [OnInitialize]
        public static void Initialize() {
            foreach (var type in typeof(Attributes).Assembly.GetTypesSafe()) {
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                    foreach (var attrib in method.GetCustomAttributes(typeof(RestoreEntity), false)) {
                        var attr = (RestoreEntity) attrib;
                        // Indexer assignment, so a later method or constructor with the same Name
                        // replaces an earlier one without warning. CreateDelegate throws if the
                        // method's signature does not match RestoreCtor.
                        Restorers[attr.Name] = new Restorer() {
                            Func = (RestoreCtor) method.CreateDelegate(typeof(RestoreCtor)),
                            LoaderOnly = attr.LoaderOnly,
                            DataType = attr.DataType,
                        };
                        Logger.Log("bitsbolts.SessionEntity", $"Found entity restore attribute {attr.Name} => {method.FullTypeName()}");
                    }
                }
                foreach (var ctor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                    foreach (var attrib in ctor.GetCustomAttributes(typeof(RestoreEntity), false)) {
                        var attr = (RestoreEntity) attrib;
                        // Constructors are wrapped to fit the RestoreCtor shape, so they must take
                        // (EntityID, data, string) in that order.
                        Restorers[attr.Name] = new Restorer() {
                            Func = (id, data, name) => (Entity) ctor.Invoke(new object[] {id, data, name}),
                            LoaderOnly = attr.LoaderOnly,
                            DataType = attr.DataType,
                        };
                        Logger.Log("bitsbolts.SessionEntity", $"Found entity restore attribute {attr.Name} => {ctor.FullTypeName()}");
                    }
                }
            }
        }

        /// <summary>
        /// Restore a stored entity in the current level.
        /// </summary>
        /// <param name="id">ID of the entity being restored</param>
        /// <param name="data">Stored data for the entity</param>
        /// <param name="level">Current in-game level</param>
        /// <param name="fromLoader">Whether or not loading was triggered by the level loader</param>
        public static Entity Restore(EntityID id, SerializedEntity<object> data, Level level, bool fromLoader = false) {
            Entity toAdd;
            if (Restorers.ContainsKey(data.Name)) {
                var func = Restorers[data.Name];
                // Returns null and adds nothing when the restorer is LoaderOnly and the level
                // loader did not drive this load.
                if (func.LoaderOnly && !fromLoader)
                    return null;
                toAdd = (Entity) func.Func.DynamicInvoke(new object[] {id, data.Data, data.Name});
            } else {
                // Unknown names throw rather than being skipped, so every stored name needs a
                // registered restorer.
                throw new KeyNotFoundException($"Entity restorer for data {data.Name} is not registered!");
            }
            level.Add(toAdd);
            return toAdd;
        }

        private static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
            // Only a loader-driven load with a real intro counts as restoring. Other loads pass
            // false, so LoaderOnly restorers skip them.
            bool restoring = playerIntro != Player.IntroTypes.None && isFromLoader;
            
            // don't allow regular entities to spawn
            level.Session.DoNotLoad.UnionWith(MainModule.Session.StoredEntities.Keys);
            // Stored IDs must be in DoNotLoad before orig builds the room, or the map would also
            // spawn its own copy. Restoring runs after orig, so an unregistered name throws only
            // once the room is loaded.
            orig(level, playerIntro, isFromLoader);

            // spawn stored entities
            foreach (var pair in MainModule.Session.StoredEntities) {
                Restore(pair.Key, pair.Value, level, restoring);
            }
        }
    }
}
