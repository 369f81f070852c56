// Stand-in for the mod loader: module registration and its lifecycle, settings and sessions as YAML,
// [CustomEntity] constructors, content folders, logging. Only what the mod and the example use.
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod {
    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger {
        /// <summary>Every line written; a host may echo them as they come.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static Action<string> Echo;

        public static void Log(string tag, string message) => Log(LogLevel.Verbose, tag, message);
        public static void Log(LogLevel level, string tag, string message) {
            string line = $"({level}) [{tag}] {message}";
            lock (Lines) Lines.Add(line);
            Echo?.Invoke(line);
        }
    }

    public class EverestModuleSettings { }
    public class EverestModuleSession { }
    public class MapDataFixup { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class SettingNameAttribute : Attribute {
        public string Name;
        public SettingNameAttribute(string name) { Name = name; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingSubTextAttribute : Attribute {
        public string Description;
        public SettingSubTextAttribute(string description) { Description = description; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingNeedsRelaunchAttribute : Attribute { }

    public abstract class EverestModule {
        public EverestModuleSession _Session;
        public EverestModuleSettings _Settings;
        public virtual Type SessionType => null;
        public virtual Type SettingsType => null;
        public string Name => GetType().Assembly.GetName().Name;
        /// <summary>
        /// Named after the assembly with a .yaml ending in this stub, whereas Everest names the
        /// file after the mod's metadata name with a .celeste ending.
        /// </summary>
        public string SettingsPath => System.IO.Path.Combine(Everest.PathSettings, $"modsettings-{Name}.yaml");

        public abstract void Load();
        public abstract void Unload();
        public virtual void LoadContent(bool firstLoad) { }
        public virtual void Initialize() { }
        public virtual void PrepareMapDataProcessors(MapDataFixup context) { }

        public void LoadSettings() {
            _Settings = System.IO.File.Exists(SettingsPath)
                ? (EverestModuleSettings) Everest.YamlDeserializer.Deserialize(System.IO.File.ReadAllText(SettingsPath), SettingsType)
                : (EverestModuleSettings) Activator.CreateInstance(SettingsType);
        }
        public void SaveSettings() {
            System.IO.Directory.CreateDirectory(Everest.PathSettings);
            System.IO.File.WriteAllText(SettingsPath, Everest.YamlSerializer.Serialize(_Settings, SettingsType));
        }
        /// <summary>
        /// Returns the YAML text in this stub, whereas Everest's SaveSession takes a save slot
        /// index and writes the session to a file.
        /// </summary>
        public string SaveSession() => Everest.YamlSerializer.Serialize(_Session, SessionType);
        public void LoadSession(string yaml) => _Session = (EverestModuleSession) Everest.YamlDeserializer.Deserialize(yaml, SessionType);
    }

    public static class Everest {
        public static class Flags {
            /// <summary>
            /// Fixed to false in this stub, whereas Everest sets it from the graphics framework the
            /// game runs on.
            /// </summary>
            public static bool IsFNA = false;
        }
        public static class Content {
            public static List<string> Roots = new List<string>();
        }

        public static string PathSettings = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bitsbolts-saves");
        public static bool RestartRequested;
        public static readonly ISerializer YamlSerializer = new SerializerBuilder().Build();
        public static readonly IDeserializer YamlDeserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
        /// <summary>
        /// Only these three map names, plus the module's [CustomEntity] types added by Register,
        /// can be built in this stub. The game knows every vanilla entity name.
        /// </summary>
        private static readonly Dictionary<string, Func<EntityData, Vector2, EntityID, Entity>> loaders = new Dictionary<string, Func<EntityData, Vector2, EntityID, Entity>> {
            ["changeRespawnTrigger"] = (data, offset, id) => new ChangeRespawnTrigger(data, offset),
            ["strawberry"] = (data, offset, id) => new Strawberry(data, offset, id),
            ["vitmod/TriggerTrigger"] = (data, offset, id) => new vitmod.TriggerTrigger(data, offset),
        };

        /// <summary>The loader's start of a module: content, settings, Load, LoadContent, Initialize, then the tracker.</summary>
        public static void Register(EverestModule module) {
            string root = System.IO.Path.GetDirectoryName(module.GetType().Assembly.Location);
            while (root != null && !System.IO.File.Exists(System.IO.Path.Combine(root, "everest.yaml"))) root = System.IO.Path.GetDirectoryName(root);
            if (root != null && !Content.Roots.Contains(root)) Content.Roots.Add(root);
            Dialog.Load();
            foreach (Type type in Extensions.GetTypesSafe(module.GetType().Assembly)) {
                foreach (Entities.CustomEntityAttribute attr in type.GetCustomAttributes<Entities.CustomEntityAttribute>()) {
                    foreach (string id in attr.IDs) {
                        string[] parts = id.Split('=');
                        loaders[parts[0].Trim()] = parts.Length > 1 ? EntityGenerator(type.GetMethod(parts[1].Trim())) : EntityConstructor(type);
                    }
                }
            }
            module.LoadSettings();
            if (module.SessionType != null) module._Session = (EverestModuleSession) Activator.CreateInstance(module.SessionType);
            module.Load();
            module.LoadContent(true);
            module.Initialize();
            Tracker.Initialize();
            Logger.Log(LogLevel.Info, "Everest", $"Module {module.Name} loaded");
        }

        private static Func<EntityData, Vector2, EntityID, Entity> EntityConstructor(Type type) {
            ConstructorInfo withId = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
            if (withId != null) return (data, offset, id) => (Entity) withId.Invoke(new object[] { data, offset, id });
            ConstructorInfo plain = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) });
            return (data, offset, id) => (Entity) plain.Invoke(new object[] { data, offset });
        }

        /// <summary>"Name = Method": a static method (Level, LevelData, Vector2, EntityData) that may spawn nothing.</summary>
        private static Func<EntityData, Vector2, EntityID, Entity> EntityGenerator(MethodInfo method) =>
            (data, offset, id) => (Entity) method.Invoke(null, new object[] { Engine.Scene as Level, data.Level, offset, data });

        public static Entity CreateEntity(EntityData data, Vector2 offset, EntityID id) {
            if (loaders.TryGetValue(data.Name, out var loader)) {
                try {
                    return loader(data, offset, id);
                } catch (TargetInvocationException e) {
                    throw e.InnerException;
                }
            }
            Logger.Log(LogLevel.Warn, "LevelLoader", $"Failed loading entity {data.Name}. Room: {data.Level.Name}");
            return null;
        }

        /// <summary>The loader's fresh start of a level: a new scene, a short wipe-in, the room loaded from the loader.</summary>
        public static Level StartLevel(Session session) {
            Level level = new Level(session) { Wipe = new ScreenWipe(true, 0.15f) };
            Engine.Scene = level;
            level.LoadLevel(Player.IntroTypes.WakeUp, true);
            level.Entities.UpdateLists();
            return level;
        }

        public static void QuickFullRestart() {
            // This stub only sets a flag and logs it, whereas Everest actually restarts the game.
            // The example host stops its loops on this flag.
            RestartRequested = true;
            Logger.Log(LogLevel.Info, "Everest", "Quick full restart requested");
        }

        /// <summary>The mod options menu's lines: each setting's label and sub-text from the dialog.</summary>
        public static List<string> SettingsMenu(EverestModule module) =>
            module.SettingsType.GetProperties().Where(p => p.GetCustomAttribute<SettingNameAttribute>() != null).Select(p =>
                $"{Dialog.Clean(p.GetCustomAttribute<SettingNameAttribute>().Name)}: {p.GetValue(module._Settings)}" +
                (p.GetCustomAttribute<SettingSubTextAttribute>() is SettingSubTextAttribute sub ? $" ({Dialog.Clean(sub.Description)})" : "")).ToList();
    }

    public static class Extensions {
        public static Type[] GetTypesSafe(this Assembly asm) {
            try {
                return asm.GetTypes();
            } catch (ReflectionTypeLoadException e) {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        public static string DialogCleanOrNull(this string key, Language language = null) => Dialog.Has(key, language) ? Dialog.Clean(key, language) : null;
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;
        public CustomEntityAttribute(params string[] ids) { IDs = ids; }
    }
}

namespace Celeste.Mod.Helpers {
    /// <summary>Marker: the loader's helpers namespace, which the mod imports.</summary>
    internal static class HelpersNamespace { }
}

namespace Monocle.Ext {
    /// <summary>Marker: the engine-extensions namespace, which the mod imports.</summary>
    internal static class ExtNamespace { }
}

namespace vitmod {
    /// <summary>Stand-in for the other mod's trigger that ModCompat names: a plain trigger.</summary>
    public class TriggerTrigger : Celeste.Trigger {
        public TriggerTrigger(Celeste.EntityData data, Vector2 offset) : base(data, offset) { }
    }
}
