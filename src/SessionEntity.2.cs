using System;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using static Celeste.Level;
using static Bitsbolts.Util;
using Logger = Celeste.Mod.Logger;
using Celeste;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization.NodeTypeResolvers;
using YamlDotNet.Core.Events;
using YamlDotNet.Core;

namespace Bitsbolts
{
    /// <summary>
    /// YAML form is a two-key mapping, name then data; the name picks the registered restorer whose
    /// DataType decides how data is read.
    /// </summary>
    public struct SerializedEntity<T> : IYamlConvertible
    {
        public string Name;
        public T Data;

        public static explicit operator SerializedEntity<object>(SerializedEntity<T> self)
        {
            return new SerializedEntity<object> { Name = self.Name, Data = self.Data };
        }

        public static explicit operator SerializedEntity<T>(SerializedEntity<object> self)
        {
            return new SerializedEntity<T> { Name = self.Name, Data = (T) self.Data };
        }

        void IYamlConvertible.Read(IParser parser, Type expected, ObjectDeserializer nested)
        {
            parser.Consume<MappingStart>();
            // Key scalars are consumed without checking them, so the order name, data must be kept
            // when writing.
            parser.Consume<Scalar>();
            Name = (string) nested(typeof(string));

            if (SessionEntity.Restorers.ContainsKey(Name))
            {
                SessionEntity.Restorer restorer = SessionEntity.Restorers[Name];
                parser.Consume<Scalar>();
                Data = (T) nested(restorer.DataType);
            }
            else
            {
                // Unknown names abort deserialisation instead of silently dropping the entry.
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
            // Runtime type is used so the emitted data matches what the restorer's DataType will
            // read back; null Data throws here.
            nested(Data, Data.GetType());

            emitter.Emit(new MappingEnd());
        }
    }

    public class SerializedEntityLookup : Dictionary<EntityID, SerializedEntity<object>>
    {
        public SerializedEntityLookup() { }

        public SerializedEntityLookup(int capacity) : base(capacity) { }

        public SerializedEntity<T> Get<T>(EntityID key)
        {
            // Throws InvalidCastException if the stored Data is not a T.
            return (SerializedEntity<T>) base[key];
        }

        public void Set<T>(EntityID key, SerializedEntity<T> value)
        {
            base[key] = (SerializedEntity<object>) value;
        }
    }

    /// <summary>
    /// Targets only constructors, which are expected to take (EntityID, object data, string name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    public class RestoreEntity : Attribute
    {
        public string Name;
        public Type DataType;
        public bool LoaderOnly;

        public RestoreEntity(string name, Type dataType, bool loaderOnly = true)
        {
            Name = name;
            DataType = dataType;
            LoaderOnly = loaderOnly;
        }
    }

    public static class SessionEntity
    {
        internal static Dictionary<string, Restorer> Restorers = new Dictionary<string, Restorer>();

        [OnLoad]
        public static void Load()
        {
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
        }

        [OnUnload]
        public static void Unload()
        {
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
        }

        [OnInitialize]
        public static void Initialize()
        {
            Type[] types = typeof(Attributes).Assembly.GetTypesSafe();

            foreach (Type type in types)
            {
                foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    foreach (RestoreEntity attrib in method.GetCustomAttributes(typeof(RestoreEntity), false))
                    {
                        // Static methods are scanned too, but the attribute can only be placed on
                        // constructors, so this loop finds none through normal use.
                        Restorers[attrib.Name] = new Restorer { Func = (RestoreCtor) Delegate.CreateDelegate(typeof(RestoreCtor), method), LoaderOnly = attrib.LoaderOnly, DataType = attrib.DataType };
                        Logger.Log("Bitsbolts.SessionEntity", $"Found entity restore attribute {attrib.Name} => {method.FullTypeName()}");
                    }
                }

                foreach (System.Reflection.ConstructorInfo ctor in type.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    foreach (RestoreEntity attrib in ctor.GetCustomAttributes(typeof(RestoreEntity), false))
                    {
                        Restorers[attrib.Name] = new Restorer { Func = (id, data, name) => (Entity) ctor.Invoke(new object[] { id, data, name }), LoaderOnly = attrib.LoaderOnly, DataType = attrib.DataType };
                        Logger.Log("Bitsbolts.SessionEntity", $"Found entity restore attribute {attrib.Name} => {ctor.FullTypeName()}");
                    }
                }
            }
        }

        internal delegate Entity RestoreCtor(EntityID id, object data, string name);

        internal struct Restorer
        {
            internal RestoreCtor Func;
            internal bool LoaderOnly;
            internal Type DataType;
        }

        public static Entity Restore(EntityID id, SerializedEntity<object> data, Level level, bool fromLoader = false)
        {
            Entity entity;
            if (Restorers.ContainsKey(data.Name))
            {
                Restorer restorer = Restorers[data.Name];
                // Loader-only restorers skip ordinary room transitions and return null without
                // adding anything.
                if (restorer.LoaderOnly && !fromLoader)
                    return null;
                entity = (Entity) restorer.Func.DynamicInvoke(id, data.Data, data.Name);
            }
            else
            {
                throw new KeyNotFoundException($"Entity restorer for data {data.Name} is not registered!");
            }

            level.Add(entity);
            return entity;
        }

        static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            // Only a real spawn from the loader counts; intro type None means an in-level room
            // change.
            bool restore = playerIntro != Player.IntroTypes.None && isFromLoader;
            // Must run before orig so the stored entities' map originals are not spawned alongside
            // the restored copies.
            level.Session.DoNotLoad.UnionWith(MainModule.Session.StoredEntities.Keys);
            orig(level, playerIntro, isFromLoader);
            foreach (KeyValuePair<EntityID, SerializedEntity<object>> pair in MainModule.Session.StoredEntities)
            {
                Restore(pair.Key, pair.Value, level, restore);
            }
        }
    }
}
