/*
 * Lets rooms whose names start with the _bb_global prefix add their entities and triggers to the
 * room being loaded. When map data loads, each such room gets a controller. That is a shared
 * default unless a GlobalRoomLoaderController entity is placed in the room. The room's contents
 * are then moved far outside the map, and the controller table is attached to the MapData. An IL
 * hook on Level.orig_LoadLevel extends the entity list and then the trigger list that the loader
 * iterates with the contents of the matching global rooms. RoomIter carries the selection from the
 * entity step to the trigger step, and EntityListBuffer is the reused output list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bitsbolts.Entities;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Bitsbolts.Hooks {
    public static class GlobalRoomLoader {
        internal static readonly string GLOBAL_ROOM_PREFIX = "_bb_global";
        /// <summary>
        /// A global room's contents move to this base plus GLOBAL_ROOM_TILE times the room's index:
        /// index 0 lands at (-1000000, 1000000) and index 1 at (-1000000, 1010000).
        /// </summary>
        internal static readonly Vector2 GLOBAL_ROOM_OFFSET = new Vector2(-1_000_000.0f, 1_000_000.0f);
        internal static readonly Vector2 GLOBAL_ROOM_TILE = new Vector2(0, 10_000.0f);

        /// <summary>
        /// Set by the entity delegate and read by the trigger delegate of the same LoadLevel call;
        /// null means triggers pass through unchanged. It holds a lazy query, not a materialized
        /// list.
        /// </summary>
        private static IEnumerable<LevelData> RoomIter = null;
        /// <summary>
        /// One shared list, cleared and refilled on each delegate call, so a returned list is only
        /// valid until the next call.
        /// </summary>
        private static List<EntityData> EntityListBuffer = new List<EntityData>();

        private static IDetour ILLevelLoadLevelHook;

        [OnLoad]
        public static void Load() {
            Events.OnMapDataLoad += OnMapDataLoad;
            ILLevelLoadLevelHook = new ILHook(typeof(Level).GetMethod("orig_LoadLevel", BindingFlags.Public | BindingFlags.Instance), ILLevelLoadLevel);
        }

        [OnUnload]
        public static void Unload() {
            Events.OnMapDataLoad -= OnMapDataLoad;
            ILLevelLoadLevelHook?.Dispose();
        }

        /// <summary>
        /// The controller table is stored on the MapData under a dynamic key so the LoadLevel hook
        /// can fetch it later through Session.MapData.
        /// </summary>
        private static void OnMapDataLoad(MapData mapData) {
            Logger.Log(LogLevel.Debug, "Bitsbolts.Hooks.GlobalRoomLoader", $"Generating global room controller & offsetting rooms in {mapData.Area.SID}");
            var controllers = GenerateLevelControllers(mapData);
            OffsetRoomEntities(controllers.Keys);
            DynamicData.For(mapData).Set("_bitsbolts_globalroom_levelcontrollers", controllers);
        }

        /// <summary>
        /// Every prefixed room starts with the shared DEFAULT_INSTANCE, which is replaced by a
        /// controller built from a placed entity. It throws when a controller entity sits in a room
        /// without the prefix, or when a room already has a non-default controller, so each global
        /// room has at most one.
        /// </summary>
        private static Dictionary<LevelData, GlobalRoomLoaderController> GenerateLevelControllers(MapData mapData) {
            var controllers = (
                from level in mapData.Levels
                where level.Name.StartsWith(GLOBAL_ROOM_PREFIX)
                select level
                ).ToDictionary(level => level, _ => GlobalRoomLoaderController.DEFAULT_INSTANCE);

            foreach (EntityData data in mapData.GetTracker().GetEntityDatas("Bitsbolts/GlobalRoomLoaderController")) {
                if (!controllers.ContainsKey(data.Level))
                    throw new Exception($"Global room controller with eid {data.Level.Name}:{data.ID} in map sid {mapData.Area.SID} is not placed in a global room; room name must have a prefix of {GLOBAL_ROOM_PREFIX}");

                if (controllers[data.Level] != GlobalRoomLoaderController.DEFAULT_INSTANCE)
                    throw new Exception($"Duplicate global room controller with eid {data.Level.Name}:{data.ID} in level {data.Level.Name}!");

                controllers[data.Level] = new GlobalRoomLoaderController(data, mapData);
            }
            return controllers;
        }

        private static void OffsetRoomEntities(IEnumerable<LevelData> levels) {
            // i is the room's position among the dictionary keys and picks its offset band.
            foreach ((int i, LevelData level) in levels.Enumerate()) {
                // The flag stored on the LevelData marks rooms that have already moved, so loading
                // the same map data again does not shift them twice.
                if (DynamicData.For(level).Get<bool?>("_bitsbolts_globalroomoffset") ?? false)
                    continue;
                // For i = 2 this gives (-1000000, 1000000 + 20000) = (-1000000, 1020000); nodes
                // receive the same shift as positions.
                Vector2 offset = GLOBAL_ROOM_OFFSET + GLOBAL_ROOM_TILE * i;

                foreach (var entity in level.Entities) {
                    entity.Position += offset;
                    if (entity.Nodes != null)
                        for (int j = 0; j < entity.Nodes.Length; j++)
                            entity.Nodes[j] += offset;
                }
                foreach (var entity in level.Triggers) {
                    entity.Position += offset;
                    if (entity.Nodes != null)
                        for (int j = 0; j < entity.Nodes.Length; j++)
                            entity.Nodes[j] += offset;
                }
                Logger.Log(LogLevel.Debug, "Bitsbolts.Hooks.GlobalRoomLoader", $"Offsetting room {level.Name} entities by {offset}");
                DynamicData.For(level).Set("_bitsbolts_globalroomoffset", (bool?)true);
            }
        }

        /// <summary>
        /// Patches the entity and trigger loops of orig_LoadLevel so that each list it reads is
        /// swapped for one that also holds the contents of the selected global rooms. If the first
        /// match fails, nothing is patched; if only the second fails, entities are merged but
        /// triggers are not.
        /// </summary>
        private static void ILLevelLoadLevel(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After
                , instr => instr.MatchLdfld<LevelData>("Entities")
                )) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"IL@{cursor.Index}: Hook failed to find foreach (EntityData entityData in levelData.Entities) in Level.LoadLevel");
                return;
            }
            // The entity list from ldfld is already on the stack; ldarg.0 is the Level and ldarg.1
            // the intro type, matching (entities, level, intro).
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Ldarg_1);
            cursor.EmitDelegate<Func<List<EntityData>, Level, Player.IntroTypes, List<EntityData>>>((entities, level, intro) => {
                // Reset first so an early return leaves no stale selection for the trigger step.
                RoomIter = null;
                var controllers = DynamicData.For(level.Session.MapData).Get<Dictionary<LevelData, GlobalRoomLoaderController>>("_bitsbolts_globalroom_levelcontrollers");
                if (controllers.Count == 0)
                    return entities;
                Logger.Log(LogLevel.Debug, "Bitsbolts.Hooks.GlobalRoomLoader", $"Handling {controllers.Count} global controllers");

                // Because the query is lazy, its conditions are checked again on every
                // enumeration: by Any, by the entity copy and by the trigger copy, each reading
                // the session at that moment.
                RoomIter = from pair in controllers
                           let controller = pair.Value
                           where Parsing.GetFlagstrs(level.Session, controller.Flags).All(f => f.Value) // all controller flags enabled
                           where controller.Rooms == null || controller.Rooms.ContainsKey(level.Session.Level) // is in whole level mode or currently in an attached room
                           where ((intro != Player.IntroTypes.Transition && intro != (Player.IntroTypes)PassageExt.IntroTypes.PassageOpen && intro != (Player.IntroTypes)PassageExt.IntroTypes.PassageCross) || controller.DuringTransition) // live load if it is supposed to
                           select pair.Key;

                if (!RoomIter.Any())
                    return entities;

                Logger.Log(LogLevel.Debug, "Bitsbolts.Hooks.GlobalRoomLoader", "Live concating entities!");
                // The room's own entities come first in their original order, followed by each
                // selected global room's entities in dictionary order.
                EntityListBuffer.Clear();
                EntityListBuffer.AddRange(entities);
                foreach (LevelData room in RoomIter)
                    EntityListBuffer.AddRange(room.Entities);
                return EntityListBuffer;
            });

            if (!cursor.TryGotoNext(MoveType.After
                , instr => instr.MatchLdfld<LevelData>("Triggers")
                )) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"IL@{cursor.Index}: Hook failed to find foreach (EntityData entityData in levelData.Triggers) in Level.LoadLevel");
                return;
            }

            // Nothing extra is pushed; the delegate replaces the trigger list on the stack, and it
            // only acts if the entity step left a selection.
            cursor.EmitDelegate<Func<List<EntityData>, List<EntityData>>>(triggers => {
                if (RoomIter == null)
                    return triggers;

                Logger.Log(LogLevel.Debug, "Bitsbolts.Hooks.GlobalRoomLoader", "Live concating triggers!");

                EntityListBuffer.Clear();
                EntityListBuffer.AddRange(triggers);
                foreach (LevelData room in RoomIter)
                    EntityListBuffer.AddRange(room.Triggers);
                // Cleared so the selection does not carry past this LoadLevel call.
                RoomIter = null;

                return EntityListBuffer;
            });
        }
    }
}
