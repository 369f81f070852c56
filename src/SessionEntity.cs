/*
 * Persists entities in the session and respawns them when a level loads. At startup, Initialize
 * scans the assembly for RestoreEntity attributes and fills the shared Restorers table, keyed by
 * name, with a constructor delegate, a LoaderOnly flag and a data type. SerializedEntity writes a
 * name and data pair to YAML and, on read, uses that table to pick the type the data is
 * deserialized into, so Initialize must run before session data is read. The LoadLevel hook keeps
 * the map from spawning its own copies of stored entities, then spawns each stored entry through
 * Restore.
 */
using Celeste;
using Celeste.Mod;
using Monocle;
using System;
using System.Collections.Generic;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Bitsbolts {
    /// <summary>
    /// Pairs a restorer name with that restorer's data; the name selects both the type the data is
    /// deserialized as and the constructor that rebuilds the entity.
    /// </summary>
    public struct SerializedEntity<T> : IYamlConvertible
    {
        public string Name;
        public T Data;

        /// <summary>
        /// Boxes Data into object so that typed entries can share one untyped lookup.
        /// </summary>
        public static explicit operator SerializedEntity<object>(SerializedEntity<T> self)
        {
            return new SerializedEntity<object> { Name = self.Name, Data = self.Data };
        }

        /// <summary>
        /// Unboxes with a plain cast, so an InvalidCastException is thrown if the stored data is
        /// not a T.
        /// </summary>
        public static explicit operator SerializedEntity<T>(SerializedEntity<object> self)
        {
            return new SerializedEntity<T> { Name = self.Name, Data = (T) self.Data };
        }

        void IYamlConvertible.Read(IParser parser, Type expected, ObjectDeserializer nested)
        {
            parser.Consume<MappingStart>();
            // Skips the key scalar without checking its text, so the mapping must list the name
            // before the data, in the order Write emits them.
            parser.Consume<Scalar>();
            Name = (string) nested(typeof(string));

            // The registered DataType, not T, decides what the data is deserialized as, and an
            // unregistered name throws.
            if (SessionEntity.Restorers.ContainsKey(Name))
            {
                SessionEntity.Restorer restorer = SessionEntity.Restorers[Name];
                parser.Consume<Scalar>();
                Data = (T) nested(restorer.DataType);
            }
            else
            {
                throw new KeyNotFoundException($"Entity restorer for data {Name} is not registered!");
            }

            parser.Consume<MappingEnd>();
        }

        void IYamlConvertible.Write(IEmitter emitter, ObjectSerializer nested)
        {
            emitter.Emit(new MappingStart());

            emitter.Emit(new Scalar("name"));
            nested(Name, typeof(string));

            emitter.Emit(new Scalar("data"));
            // Serializes by the runtime type of Data, so Data must not be null or GetType throws.
            nested(Data, Data.GetType());

            emitter.Emit(new MappingEnd());
        }
    }

    /// <summary>
    /// Maps entity IDs to untyped entries; Get and Set convert through the explicit operators, and
    /// Get throws KeyNotFoundException for an absent key, as the dictionary indexer does.
    /// </summary>
    public class SerializedEntityLookup : Dictionary<EntityID, SerializedEntity<object>>
    {
        public SerializedEntityLookup() { }

        public SerializedEntityLookup(int capacity) : base(capacity) { }

        public SerializedEntity<T> Get<T>(EntityID key)
        {
            return (SerializedEntity<T>) base[key];
        }

        public void Set<T>(EntityID key, SerializedEntity<T> value)
        {
            base[key] = (SerializedEntity<object>) value;
        }
    }

    /// <summary>
    /// Marks a constructor that rebuilds an entity from stored data; Initialize copies Name,
    /// DataType and LoaderOnly into a Restorer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    public class RestoreEntity : Attribute
    {
        public string Name;
        public Type DataType;
        public bool LoaderOnly;

        /// <summary>
        /// LoaderOnly defaults to true, so such entities are restored only on loads that Restore
        /// treats as coming from the loader.
        /// </summary>
        public RestoreEntity(string name, Type dataType, bool loaderOnly = true)
        {
            Name = name;
            DataType = dataType;
            LoaderOnly = loaderOnly;
        }
    }

    /// <summary>
    /// Code to restore entities stored in the session when a level is loaded.
    /// </summary>
    public static class SessionEntity {

        internal static Dictionary<string, Restorer> Restorers = new Dictionary<string, Restorer>();
        /// <summary>
        /// Called with the entity ID, its stored data and the restorer name, in that order.
        /// </summary>
        internal delegate Entity RestoreCtor(EntityID id, object data, string name);
        internal struct Restorer {
            internal RestoreCtor Func;
            internal bool LoaderOnly;
            internal Type DataType;
        }

        [OnLoad]
        public static void Load() {
            // Unload removes the same handler, so the hook is not left attached after the mod
            // unloads.
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
        }

        [OnInitialize]
        public static void Initialize() {
            foreach (var type in typeof(Attributes).Assembly.GetTypesSafe()) {
                // Static methods carrying the attribute are bound directly as RestoreCtor, so
                // their signature must match that delegate.
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                    foreach (var attrib in method.GetCustomAttributes(typeof(RestoreEntity), false)) {
                        var attr = (RestoreEntity) attrib;
                        // Assigning by index means a later registration under the same name
                        // replaces an earlier one.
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
                        // Constructors are wrapped in a lambda that calls them by reflection with
                        // the same three arguments, so a marked constructor must take an EntityID,
                        // the data and a string, in that order.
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
                // Returns null without adding anything when the restorer is loader-only and this
                // call is not from the loader.
                if (func.LoaderOnly && !fromLoader)
                    return null;
                // DynamicInvoke passes the arguments through reflection, so an exception thrown
                // inside a restorer comes out wrapped in a TargetInvocationException.
                toAdd = (Entity) func.Func.DynamicInvoke(new object[] {id, data.Data, data.Name});
            } else {
                throw new KeyNotFoundException($"Entity restorer for data {data.Name} is not registered!");
            }
            level.Add(toAdd);
            return toAdd;
        }

        private static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
            // Loader-only entries are restored only when the level comes from the loader with an
            // intro other than None; otherwise Restore skips them, and because their IDs are still
            // added to DoNotLoad, neither copy appears.
            bool restoring = playerIntro != Player.IntroTypes.None && isFromLoader;
            
            // don't allow regular entities to spawn
            level.Session.DoNotLoad.UnionWith(MainModule.Session.StoredEntities.Keys);
            // Must come after the DoNotLoad update, since orig is what spawns the map's entities.
            orig(level, playerIntro, isFromLoader);

            // spawn stored entities
            foreach (var pair in MainModule.Session.StoredEntities) {
                // Every entry's restorer must be registered, or Restore throws and the remaining
                // entries are not spawned.
                Restore(pair.Key, pair.Value, level, restoring);
            }
        }
    }
}
