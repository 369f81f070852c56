/*
 * Lets a Celeste level keep several rooms loaded at once. OpenPassage loads extra rooms into the
 * running scene and records which entities each one brought. CrossPassage makes one of the loaded
 * rooms the session's current room, and ClosePassage removes the entities of rooms being dropped.
 * Per-level state is stored on the Level through DynamicData: a room-to-entities map, a set of
 * roaming entities that no room claims, and a bounds rectangle that the Bounds getter hook returns
 * instead of the normal value. Loads using the two custom intro values are rerouted by the IL hook
 * on orig_LoadLevel, and unloading or a normal transition clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using MonoMod.Cil;
using MonoMod.Utils;
using Celeste;
using Celeste.Mod;
using Monocle;
using Mono.Cecil.Cil;
using Microsoft.Xna.Framework;
using Bitsbolts.Components;

namespace Bitsbolts {
    internal static class PassageExt {
        public class Tags {
            /// <summary>
            /// Set in Initialize. Entities carrying this tag are kept and counted as roaming when a
            /// passage closes, the same as Global and Persistent ones. Every passage operation puts
            /// it on the player.
            /// </summary>
            public static BitTag Lucid;
            [OnInitialize]
            private static void Initialize() {
                Lucid = new BitTag("lucid");
            }

        }

        /// <summary>
        /// These are cast to Player.IntroTypes and passed to LoadLevel. The IL hook compares the
        /// intro argument with these two values to pick which parts of the load to skip.
        /// </summary>
        public enum IntroTypes {
            PassageOpen = 196083713,
            PassageCross = 196083714
        }

        /// <summary>
        /// Matches the original Bounds getter and is the orig parameter of OnGetLevelBounds.
        /// </summary>
        private delegate Rectangle OnGetLevelBoundsDelegate(Level level);
        
        /// <summary>
        /// Kept so that Unload can dispose of it.
        /// </summary>
        private static Hook OnGetLevelBoundsHook;

        private static IDetour ILLevelLoadLevelHook;

        [OnLoad]
        private static void Load() {
            On.Celeste.Level.UnloadLevel += OnLevelUnloadLevel;
            On.Celeste.Level.TransitionTo += OnLevelTransitionTo;
            // Bounds is a property, so its getter is hooked by reflection. The string must stay
            // equal to the name of OnGetLevelBounds.
            OnGetLevelBoundsHook = new Hook(
                typeof(Level).GetProperty("Bounds").GetGetMethod(),
                typeof(PassageExt).GetMethod("OnGetLevelBounds", BindingFlags.NonPublic | BindingFlags.Static));
            // Hooking orig_LoadLevel lets the patched checks read the raw intro value as argument
            // 1.
            ILLevelLoadLevelHook = new ILHook(typeof(Level).GetMethod("orig_LoadLevel", BindingFlags.Instance | BindingFlags.Public), ILLevelLoadLevel);
        }

        [OnUnload]
        private static void Unload() {
            On.Celeste.Level.UnloadLevel -= OnLevelUnloadLevel;
            On.Celeste.Level.TransitionTo -= OnLevelTransitionTo;
            OnGetLevelBoundsHook.Dispose();
            ILLevelLoadLevelHook?.Dispose();
        }
        
        /// <summary>
        /// Once any passage has opened, these keys include the current room.
        /// </summary>
        public static IEnumerable<LevelData> GetPassageLevels(this Level level) {
            return level.GetPassageEntities().Keys;
        }

        /// <summary>
        /// Created on first use and stored on the level under a private key, so all callers share
        /// one map per Level until unload or transition clears it.
        /// </summary>
        public static Dictionary<LevelData, HashSet<Entity>> GetPassageEntities(this Level level) {
            DynamicData dyn = DynamicData.For(level);
            if (!dyn.TryGet("_bitsbolts_PassageEntities", out object obj) || obj == null) {
                Dictionary<LevelData, HashSet<Entity>> opened = new Dictionary<LevelData, HashSet<Entity>>();
                dyn.Set("_bitsbolts_PassageEntities", opened);
                return opened;
            } else {
                return (Dictionary<LevelData, HashSet<Entity>>) obj;
            }
        }

        /// <summary>
        /// Same lazy per-level storage as GetPassageEntities, for entities that no room in the map
        /// claims.
        /// </summary>
        public static HashSet<Entity> GetPassageRoamingEntities(this Level level) {
            DynamicData dyn = DynamicData.For(level);
            if (!dyn.TryGet("_bitsbolts_PassageRoamingEntities", out object obj) || obj == null) {
                HashSet<Entity> entities = new HashSet<Entity>();
                dyn.Set("_bitsbolts_PassageRoamingEntities", entities);
                return entities;
            } else {
                return (HashSet<Entity>) obj;
            }
        }

        /// <summary>
        /// Passing null clears the override, and OnGetLevelBounds then falls back to the game's own
        /// bounds.
        /// </summary>
        private static void SetBoundsOverride(this Level level, Rectangle? bounds) {
            DynamicData dyn = DynamicData.For(level);
            dyn.Set("_bitsbolts_BoundsOverride", bounds);
        }

        /// <summary>
        /// Loads each listed room next to the current one and records that room's entities, then
        /// widens the camera bounds to cover every loaded room. An empty list does nothing.
        /// </summary>
        public static void OpenPassage(this Level level, List<LevelData> nextLevels) {
            if (nextLevels.Count == 0) {
                return;
            }
            DynamicData dyn = DynamicData.For(level);
            LevelData curLevel = level.Session.LevelData;
            Dictionary<LevelData, HashSet<Entity>> openPassages = level.GetPassageEntities();
            HashSet<Entity> roamingEntities = level.GetPassageRoamingEntities();

            // Entities with any of these tags are never assigned to a room's set for removal. They
            // end up as roaming so that they outlive ClosePassage.
            int mask = Celeste.Tags.Global | Celeste.Tags.Persistent | PassageExt.Tags.Lucid;

            Player player = level.Tracker.GetEntity<Player>();
            // Tagged first, so the player falls under the mask and is left out of the current
            // room's first snapshot.
            player.AddTag(PassageExt.Tags.Lucid);

            if (openPassages.Count == 0) {
                // first time opening
                level.Entities.UpdateLists();
                openPassages[curLevel] = level.GetEntitiesExcludingTagMask(mask).ToHashSet();
            } else if (!openPassages.ContainsKey(curLevel)) {
                // Only logs. The listed rooms are still loaded after this.
                Logger.Log(LogLevel.Error, "Bitsbolts.PassageExt", "Passages are open but the current level is not in a passage! Something has gone horribly wrong and the jank will ooze on next passage!");
            } else {
                // Entities that appeared since the last open and that no room claims become
                // roaming.
                foreach (Entity entity in level.Entities) {
                    if (openPassages.Values.All(set => !set.Contains(entity))) {
                        roamingEntities.Add(entity);
                    }
                }
            }

            // For example, a current room at (0,0,320,180) and a next room at (320,0,320,180)
            // union to (0,0,640,180).
            Rectangle combinedBounds = openPassages.Keys.Concat(nextLevels).Aggregate(curLevel.Bounds, (bounds, levelData) => Rectangle.Union(bounds, levelData.Bounds));
            { // set the camera bounds so all loaded passage fit in
                level.SetBoundsOverride(combinedBounds);
            }

            foreach (LevelData nextLevel in nextLevels) {
                if (!openPassages.ContainsKey(nextLevel)) {
                    // A fake loadlevel caller
                    // We need to preserve the CurrentLevels whilst keeping the prev/next LevelData consistent. This means levelData of the original level might differ from this.LevelData!
                    level.Session.Level = nextLevel.Name;
                    // The custom intro makes the IL hook skip parts of the usual room setup.
                    level.LoadLevel((Player.IntroTypes) IntroTypes.PassageOpen, false);
                    // Restored at once so the session keeps pointing at the room the player is in.
                    level.Session.Level = curLevel.Name;

                    HashSet<Entity> entities = new HashSet<Entity>();
                    foreach (Entity entity in level.Entities) {
                        // Sets added by earlier iterations are already in the map, so each new
                        // room gets only the entities that no room claimed before it. This
                        // includes the player and roaming entities.
                        if (openPassages.Values.All(set => !set.Contains(entity))) {
                            // ignore other entities
                            entities.Add(entity);
                        }
                        // Masked entities are also tracked as roaming, so ClosePassage moves them
                        // aside instead of removing them.
                        if ((entity.Tag & mask) != 0) {
                            // move entity to roaming entities
                            roamingEntities.Add(entity);
                        }
                    }

                    openPassages[nextLevel] = entities;
                }
            }

            // Applies the adds and removes queued during the loads.
            level.Entities.UpdateLists();
        }

        /// <summary>
        /// Makes an already loaded room the session's current room without a normal transition.
        /// Optionally, it runs the player's transition hook.
        /// </summary>
        public static void CrossPassage(this Level level, LevelData nextLevel, bool playerTransition = false) {
            DynamicData dyn = DynamicData.For(level);

            Player player = level.Tracker.GetEntity<Player>();
            // Happens before the early return, so the player is tagged even when the crossing is
            // refused.
            player.AddTag(PassageExt.Tags.Lucid);

            // A room with no spawns, or a dummy room, cannot be crossed into, and the session
            // stays unchanged.
            if (nextLevel.Spawns.Count == 0 || nextLevel.Dummy) {
                return;
            }

            level.Session.Level = nextLevel.Name;
            level.Session.FirstLevel = false;
            level.Session.DeathsInCurrentLevel = 0;
            // With the PassageCross intro, the IL hook skips the sections around the InSpace
            // assignment.
            level.LoadLevel((Player.IntroTypes) IntroTypes.PassageCross, false);
            // Sets the ambience parameter to 1 when at least one WallBooster is tracked, and to 0
            // otherwise.
            Audio.SetParameter(Audio.CurrentAmbienceEventInstance, "has_conveyors", level.Tracker.GetEntities<WallBooster>().Count <= 0 ? 0.0f : 1f);
            RespawnTargetTrigger entity = player.CollideFirst<RespawnTargetTrigger>();

            // changing rooms ~necessitates~ changing the spawn because their absolute coordinates are different
            level.Session.RespawnPoint = Calc.ClosestTo(nextLevel.Spawns, entity?.Target ?? player.Position);
            if (playerTransition) {
                player.OnTransition();
            }
            if (nextLevel.DelayAltMusic) {
                Audio.SetAltMusic(SFX.EventnameByHandle(nextLevel.AltMusic));
            }
        }

        /// <summary>
        /// Removes one entity from the scene. A trigger the player is standing in is first made to
        /// let go of the player.
        /// </summary>
        private static void PassageRemoveEntity(Level level, Player player, Entity entity) {
            // Entities that have already left the scene are skipped.
            if (entity.Scene == null) {
                return;
            }

            // Triggers marked with NoCleanupTrigger are removed without this cleanup.
            if (entity is Trigger trigger && trigger.Triggered && trigger.Get<NoCleanupTrigger>() == null) {
                // The player's private set of entered triggers is edited directly, so the player
                // no longer counts the trigger as one it is inside.
                HashSet<Trigger> triggersInside = DynamicData.For(player).Get<HashSet<Trigger>>("triggersInside");
                _ = triggersInside.Remove(trigger);
                trigger.Triggered = false;
                trigger.OnLeave(player);
            }

            level.Remove(entity);
        }

        /// <summary>
        /// Removes the entities of the listed rooms and drops those rooms from the map. It also
        /// removes every unclaimed entity that lacks the mask tags, then shrinks the bounds to the
        /// rooms still open.
        /// </summary>
        public static void ClosePassage(this Level level, List<LevelData> prevLevels) {
            if (prevLevels.Count == 0) {
                return;
            }

            Dictionary<LevelData, HashSet<Entity>> openPassages = level.GetPassageEntities();
            HashSet<Entity> roamingEntities = level.GetPassageRoamingEntities();

            int mask = Celeste.Tags.Global | Celeste.Tags.Persistent | PassageExt.Tags.Lucid;

            Player player = level.Tracker.GetEntity<Player>();
            player.AddTag(PassageExt.Tags.Lucid);

            LevelData curLevel = level.Session.LevelData;
            // Only logs, and the close continues anyway.
            if (!openPassages.ContainsKey(level.Session.LevelData)) {
                Logger.Log(LogLevel.Error, "Bitsbolts.PassageExt", "Passages are closing but the current level is not in a passage! Something has gone horribly wrong and the jank is oozing right now!");
            }
            // Unclaimed entities join roaming here, which exposes them to the RemoveWhere below.
            foreach (Entity entity in level.Entities) {
                if (openPassages.Values.All(set => !set.Contains(entity))) {
                    roamingEntities.Add(entity);
                }
            }

            // Records whether anything was dropped, so the collection at the end runs only then.
            bool removed = false;
            void removeEntity(Entity entity) => PassageRemoveEntity(level, player, entity);
            foreach (LevelData prevLevel in prevLevels) {
                if (openPassages.ContainsKey(prevLevel)) {
                    foreach (Entity entity in openPassages[prevLevel]) {
                        if ((entity.Tag & mask) == 0) {
                            removeEntity(entity);
                        } else {
                            roamingEntities.Add(entity);
                        }
                    }
                    removed = true;
                    // Rooms not in the map are ignored and leave removed unchanged.
                    _ = openPassages.Remove(prevLevel);
                }
            }
            // Any roaming entity without Global, Persistent or Lucid is removed from both the
            // scene and the set. Entities carrying one of these tags stay roaming.
            _ = roamingEntities.RemoveWhere(entity => {
                if ((entity.Tag & mask) == 0) {
                    removeEntity(entity);
                    removed = true;
                    return true;
                }
                return false;
            });
            // The current room's bounds are always included, even when that room was in
            // prevLevels.
            Rectangle combinedBounds = openPassages.Keys.Aggregate(curLevel.Bounds, (bounds, levelData) => Rectangle.Union(bounds, levelData.Bounds));
            { // set the camera bounds so all loaded passages fit in
                level.SetBoundsOverride(combinedBounds);
            }
            level.Entities.UpdateLists();
            // free that memory boiii!
            if (removed) {
                // Requests a non-blocking, optimized collection of generation 0 only.
                System.GC.Collect(0,System.GCCollectionMode.Optimized,false);
            }
        }

        /// <summary>
        /// The original getter always runs first. Its result is returned only when no override is
        /// stored.
        /// </summary>
        private static Rectangle OnGetLevelBounds(OnGetLevelBoundsDelegate orig, Level level) {
            Rectangle rect = orig(level);
            DynamicData dyn = DynamicData.For(level);
            // A cleared override is stored as null, so this check is what makes the fallback
            // happen.
            if (dyn.TryGet("_bitsbolts_BoundsOverride", out object obj) && obj != null) {
                // why the fuck are rects structs? things wouldve been so much easier if this was a class
                return ((Rectangle?)obj).Value;
            } else {
                return rect;
            }
        }

        /// <summary>
        /// The original runs before the state is cleared, so the next room starts with no passage
        /// data.
        /// </summary>
        private static void OnLevelUnloadLevel(On.Celeste.Level.orig_UnloadLevel orig, Level level) {
            orig(level);
            level.SetBoundsOverride(null);
            level.GetPassageEntities().Clear();
            level.GetPassageRoamingEntities().Clear();
        }

        private static void OnLevelTransitionTo(On.Celeste.Level.orig_TransitionTo orig, Level level, LevelData next, Vector2 direction) {
            // Cleared before the original runs, so a normal transition sees the room's real bounds
            // and an empty map.
            level.SetBoundsOverride(null);
            level.GetPassageEntities().Clear();
            level.GetPassageRoamingEntities().Clear();
            orig(level, next, direction);
        }

        // Skips parts of the room load for passage intros
        // Replaces the check for `IntroTypes.Transition` with a check that also covers the passage intro types
        private static void ILLevelLoadLevel(ILContext il) {
            // Each search below continues from where the cursor stopped, so the order of the steps
            // matters. Any failed search logs and returns with only part of the patch applied.
            ILCursor cur = new ILCursor(il);

            ILLabel asmzeroJumpFixFirst = cur.DefineLabel();
            // Filled by the InSpace match further down, before its use in the Ldloc.
            int locLevelData = -69;

            ILLabel setWindLabel = cur.DefineLabel();
            ILLabel lightningResetLabel = cur.DefineLabel();

            ILLabel cameraSetLabel = cur.DefineLabel();
            ILLabel haltTimerLabel = cur.DefineLabel();

            ILLabel inSpaceLabel = cur.DefineLabel();

            cur.Goto(0);

            // first clusterfuck jump
            cur.Emit(OpCodes.Ldarg_1);
            cur.Emit(OpCodes.Ldc_I4, (int)IntroTypes.PassageOpen);
            cur.Emit(OpCodes.Beq, asmzeroJumpFixFirst);

            if (!cur.TryGotoNext(MoveType.After, instr => instr.MatchCallvirt<LightningRenderer>("Reset"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find lightningRenderer.Reset()");
                return;
            }

            cur.MarkLabel(asmzeroJumpFixFirst);

            // obs: darkRoom
            if (!cur.TryGotoNext(MoveType.Before, instr => instr.MatchLdfld<LevelData>("Dark"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find this.DarkRoom = (levelData.Dark && ...)");
                return;
            }
            // Moves back to the local store that comes just before the Dark read. The next branch
            // is inserted after that store.
            if (!cur.TryGotoPrev(MoveType.After, instr => instr.MatchStloc(out _))) {
                // what the fuck cecil
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find bool flag3 = ...");
                return;
            }
            cur.MarkLabel(setWindLabel);

            // PassageOpen skips from here to just after the CameraOffset store.
            cur.Emit(OpCodes.Ldarg_1);
            cur.Emit(OpCodes.Ldc_I4, (int)IntroTypes.PassageOpen);
            cur.Emit(OpCodes.Beq, lightningResetLabel);

            // go after this.CameraOffset = ...
            if (!cur.TryGotoNext(MoveType.After, instr => instr.MatchStfld<Level>("CameraOffset"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find this.CameraOffset = ...");
                return;
            }

            cur.MarkLabel(lightningResetLabel);

            // PassageCross jumps ahead to the InSpace assignment.
            cur.Emit(OpCodes.Ldarg_1);
            cur.Emit(OpCodes.Ldc_I4, (int)IntroTypes.PassageCross);
            cur.Emit(OpCodes.Beq, cameraSetLabel);

            // this.InSpace = levelData.Space
            if (!cur.TryGotoNext(MoveType.Before,
                    instr => instr.MatchLdarg(0),
                    instr => instr.MatchLdloc(out locLevelData),
                    instr => instr.MatchLdfld<LevelData>("Space"),
                    instr => instr.MatchStfld<Level>("InSpace"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find this.InSpace = levelData.Space");
                return;
            }
            cur.MarkLabel(cameraSetLabel);
            // PassageOpen jumps over the InSpace assignment, leaving the level's InSpace field
            // unchanged.
            cur.Emit(OpCodes.Ldarg_1);
            cur.Emit(OpCodes.Ldc_I4, (int)IntroTypes.PassageOpen);
            cur.Emit(OpCodes.Beq, haltTimerLabel);

            // The cursor stood on the ldarg.0 of the four matched instructions, so this moves past
            // all four.
            cur.Index += 4; // skip the InSpace assignment

            cur.MarkLabel(haltTimerLabel);

            cur.Emit(OpCodes.Ldarg_1);
            // PassageCross skips the whole section up to the intro check, including the InSpace
            // read patched below.
            cur.Emit(OpCodes.Ldc_I4, (int)IntroTypes.PassageCross);
            cur.Emit(OpCodes.Beq, inSpaceLabel);

            // obs: zip mover loader. there are no labels
            if (!cur.TryGotoNext(MoveType.After,
                instr => instr.MatchLdfld<Level>("InSpace"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find this.InSpace = levelData.Space");
                return;
            }

            // The first later read of this.InSpace is swapped for levelData.Space: the field value
            // is popped and the loaded room's own flag is pushed. For normal loads the two values
            // are equal, because the field was just assigned.
            cur.Emit(OpCodes.Pop);
            cur.Emit(OpCodes.Ldloc, locLevelData);
            cur.Emit(OpCodes.Ldfld, typeof(LevelData).GetField("Space"));

            // obs: skip the `if (playerIntro != Player.IntroTypes.Transition)` check
            if (!cur.TryGotoNext(MoveType.Before, instr => instr.MatchLdfld<Session>("JustStarted"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find playerIntro != Player.IntroTypes.Transition");
                return;
            }
            // Steps back to the ldarg.1 that loads the intro for the comparison.
            if (!cur.TryGotoPrev(MoveType.Before, instr => instr.MatchLdarg(1))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Hooks.GlobalRoomLoader", $"Level.orig_LoadLevel@{cur.Index}: failed to find playerIntro != Player.IntroTypes.Transition");
                return;
            }
            cur.MarkLabel(inSpaceLabel);
            cur.Index++;
            // Placed after ldarg.1, this turns the intro into a bool that is false for Transition
            // and for both passage intros. The comparison that follows then runs on that bool.
            cur.EmitDelegate<Func<int, bool>>((playerIntro)=>playerIntro != (int)Player.IntroTypes.Transition && playerIntro != (int)IntroTypes.PassageOpen && playerIntro != (int)IntroTypes.PassageCross);
        }
    }
}
