// Stand-in for the loader's generated hook events (On.* and IL.*) for the methods the mod hooks; adding
// and removing a handler goes through the MonoMod stand-in.
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using G = Celeste;
using M = Monocle;

namespace On {
    internal static class HookGen {
        /// <summary>The declared method of that name (and those parameter types, where given).</summary>
        internal static MethodBase Find(Type type, string name, params Type[] args) =>
            type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Single(m => m.Name == name && (args.Length == 0 || m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args)));
        internal static void Add(Type type, string name, Delegate hook, params Type[] args) => HookEndpointManager.Add(Find(type, name, args), hook);
        internal static void Remove(Type type, string name, Delegate hook, params Type[] args) => HookEndpointManager.Remove(Find(type, name, args), hook);
    }
}

namespace On.Celeste {
    public static class Level {
        public delegate void orig_LoadLevel(G.Level self, G.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, G.Level self, G.Player.IntroTypes playerIntro, bool isFromLoader);
        public static event hook_LoadLevel LoadLevel { add => HookGen.Add(typeof(G.Level), "LoadLevel", value); remove => HookGen.Remove(typeof(G.Level), "LoadLevel", value); }
        public delegate void orig_UnloadLevel(G.Level self);
        public delegate void hook_UnloadLevel(orig_UnloadLevel orig, G.Level self);
        public static event hook_UnloadLevel UnloadLevel { add => HookGen.Add(typeof(G.Level), "UnloadLevel", value); remove => HookGen.Remove(typeof(G.Level), "UnloadLevel", value); }
        public delegate void orig_TransitionTo(G.Level self, G.LevelData next, Vector2 direction);
        public delegate void hook_TransitionTo(orig_TransitionTo orig, G.Level self, G.LevelData next, Vector2 direction);
        public static event hook_TransitionTo TransitionTo { add => HookGen.Add(typeof(G.Level), "TransitionTo", value); remove => HookGen.Remove(typeof(G.Level), "TransitionTo", value); }
    }

    public static class MapData {
        /// <summary>
        /// Only the orig delegate exists here, with no Load event to hook, unlike the generated
        /// hooks, which offer one.
        /// </summary>
        public delegate void orig_Load(G.MapData self);
    }

    public static class Player {
        public delegate bool orig_ClimbBoundsCheck(G.Player self, int dir);
        public delegate bool hook_ClimbBoundsCheck(orig_ClimbBoundsCheck orig, G.Player self, int dir);
        public static event hook_ClimbBoundsCheck ClimbBoundsCheck { add => HookGen.Add(typeof(G.Player), "ClimbBoundsCheck", value); remove => HookGen.Remove(typeof(G.Player), "ClimbBoundsCheck", value); }
        public delegate void orig_Update(G.Player self);
        public delegate void hook_Update(orig_Update orig, G.Player self);
        public static event hook_Update Update { add => HookGen.Add(typeof(G.Player), "Update", value); remove => HookGen.Remove(typeof(G.Player), "Update", value); }
        public delegate void orig_CleanUpTriggers(G.Player self);
        public delegate void hook_CleanUpTriggers(orig_CleanUpTriggers orig, G.Player self);
        public static event hook_CleanUpTriggers CleanUpTriggers { add => HookGen.Add(typeof(G.Player), "CleanUpTriggers", value); remove => HookGen.Remove(typeof(G.Player), "CleanUpTriggers", value); }
        public delegate void orig_Removed(G.Player self, M.Scene scene);
        public delegate void hook_Removed(orig_Removed orig, G.Player self, M.Scene scene);
        public static event hook_Removed Removed { add => HookGen.Add(typeof(G.Player), "Removed", value); remove => HookGen.Remove(typeof(G.Player), "Removed", value); }
        public delegate bool orig_TransitionTo(G.Player self, Vector2 target, Vector2 direction);
        public delegate bool hook_TransitionTo(orig_TransitionTo orig, G.Player self, Vector2 target, Vector2 direction);
        public static event hook_TransitionTo TransitionTo { add => HookGen.Add(typeof(G.Player), "TransitionTo", value); remove => HookGen.Remove(typeof(G.Player), "TransitionTo", value); }
    }

    public static class Session {
        public delegate void orig_SetFlag(G.Session self, string flag, bool setTo);
        public delegate void hook_SetFlag(orig_SetFlag orig, G.Session self, string flag, bool setTo);
        public static event hook_SetFlag SetFlag { add => HookGen.Add(typeof(G.Session), "SetFlag", value); remove => HookGen.Remove(typeof(G.Session), "SetFlag", value); }
    }

    public static class LevelExit {
        public delegate void orig_Begin(G.LevelExit self);
        public delegate void hook_Begin(orig_Begin orig, G.LevelExit self);
        public static event hook_Begin Begin { add => HookGen.Add(typeof(G.LevelExit), "Begin", value); remove => HookGen.Remove(typeof(G.LevelExit), "Begin", value); }
    }
}

namespace On.Monocle {
    public static class Tracker {
        public delegate void orig_Initialize();
        public delegate void hook_Initialize(orig_Initialize orig);
        public static event hook_Initialize Initialize { add => HookGen.Add(typeof(M.Tracker), "Initialize", value); remove => HookGen.Remove(typeof(M.Tracker), "Initialize", value); }
    }

    public static class Entity {
        public delegate void orig_Added(M.Entity self, M.Scene scene);
        public delegate void hook_Added(orig_Added orig, M.Entity self, M.Scene scene);
        public static event hook_Added Added { add => HookGen.Add(typeof(M.Entity), "Added", value); remove => HookGen.Remove(typeof(M.Entity), "Added", value); }
    }

    public static class Collider {
        public delegate bool orig_Collide_Collider(M.Collider self, M.Collider collider);
        public delegate bool hook_Collide_Collider(orig_Collide_Collider orig, M.Collider self, M.Collider collider);
        public static event hook_Collide_Collider Collide_Collider {
            add => HookGen.Add(typeof(M.Collider), "Collide", value, typeof(M.Collider));
            remove => HookGen.Remove(typeof(M.Collider), "Collide", value, typeof(M.Collider));
        }
    }

    public static class Scene {
        public delegate void orig_AfterUpdate(M.Scene self);
        public delegate void hook_AfterUpdate(orig_AfterUpdate orig, M.Scene self);
        public static event hook_AfterUpdate AfterUpdate { add => HookGen.Add(typeof(M.Scene), "AfterUpdate", value); remove => HookGen.Remove(typeof(M.Scene), "AfterUpdate", value); }
    }
}

namespace IL.Celeste {
    public static class ChangeRespawnTrigger {
        /// <summary>
        /// IL manipulators go through the same Add and Remove as On hooks in this stub, whereas
        /// generated IL events call HookEndpointManager.Modify and Unmodify.
        /// </summary>
        public static event ILContext.Manipulator OnEnter { add => On.HookGen.Add(typeof(G.ChangeRespawnTrigger), "OnEnter", value); remove => On.HookGen.Remove(typeof(G.ChangeRespawnTrigger), "OnEnter", value); }
    }

    public static class PlayerDeadBody {
        public static event ILContext.Manipulator End { add => On.HookGen.Add(typeof(G.PlayerDeadBody), "End", value); remove => On.HookGen.Remove(typeof(G.PlayerDeadBody), "End", value); }
    }
}

namespace IL.Celeste.Mod.UI {
    public static class OuiFileSelectSlotLevelSetPicker {
        public static event ILContext.Manipulator changeStartingLevelSet {
            add => On.HookGen.Add(typeof(G.Mod.UI.OuiFileSelectSlotLevelSetPicker), "changeStartingLevelSet", value);
            remove => On.HookGen.Remove(typeof(G.Mod.UI.OuiFileSelectSlotLevelSetPicker), "changeStartingLevelSet", value);
        }
    }
}

namespace IL.Monocle {
    public static class EntityList {
        public static event ILContext.Manipulator UpdateLists { add => On.HookGen.Add(typeof(M.EntityList), "UpdateLists", value); remove => On.HookGen.Remove(typeof(M.EntityList), "UpdateLists", value); }
    }
}
