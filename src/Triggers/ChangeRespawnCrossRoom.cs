/*
 * Lets a respawn-change trigger point at a spot in a different room. When any ChangeRespawnTrigger
 * is entered, a hook runs just after the session respawn point is stored. It records the name of
 * the room containing this trigger's target in the mod session, or clears that name for ordinary
 * triggers. On death, the dead body's action is swapped for a teleport to that room at the respawn
 * point. Level loads with other intro types switch the session room instead, and give-up or
 * restart exits clear the stored name.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using System;
using System.Collections.Generic;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/ChangeRespawnCrossRoom")]
    public class ChangeRespawnCrossRoom : ChangeRespawnTrigger {
        /// <summary>
        /// When false, Added moves Target to the nearest spawn of the room that contains it.
        /// </summary>
        public readonly bool Exact;

        public ChangeRespawnCrossRoom(EntityData data, Vector2 offset) : base(data, offset) {
            Exact = data.Bool("exact");
            // The flag component is attached only when the attribute parses to at least one entry.
            Dictionary<string, bool> flags = Parsing.ParseFlagstrs(data.Attr("flags"));
            if (flags.Count > 0) {
                Add(new Components.FlagstrTrigger(flags));
            }
            Add(new Components.TransitionTrigger(ignoreWhileTransitioning: false));
        }

        /// <summary>
        /// Load and Unload attach and detach the same four hooks, so the two lists must stay
        /// matched.
        /// </summary>
        [OnLoad]
        public static void Load() {
            IL.Celeste.ChangeRespawnTrigger.OnEnter += ILChangeRespawnTriggerOnEnter;
            IL.Celeste.PlayerDeadBody.End += ILPlayerDeadBodyEnd;
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
            On.Celeste.LevelExit.Begin += OnLevelExitBegin;
        }

        [OnUnload]
        public static void Unload() {
            IL.Celeste.ChangeRespawnTrigger.OnEnter -= ILChangeRespawnTriggerOnEnter;
            IL.Celeste.PlayerDeadBody.End -= ILPlayerDeadBodyEnd;
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
            On.Celeste.LevelExit.Begin -= OnLevelExitBegin;
        }

        public override void Added(Scene scene) {
            // Original
            base.Added(scene);
            // Postprocessing
            LevelData respawnLevel = (scene as Level).Session.MapData.GetAt(Target);
            // GetAt yields no room when Target lies outside every room's bounds; this fails at
            // load time rather than on entry or death.
            if (respawnLevel == null) {
                throw new Exception("ChangeRespawnCrossRoom respawn target is out of bounds of all rooms!");
            }
            if (!Exact) {
                // For example, a target at (130, 40) in a room whose spawns are (128, 48) and
                // (300, 48) becomes (128, 48).
                Target = Calc.ClosestTo(respawnLevel.Spawns, Target);
            }
        }

        private static void ILChangeRespawnTriggerOnEnter(ILContext il) {
            ILCursor cur = new ILCursor(il);
            // MoveType.After puts the delegate after the store, so it runs once the respawn point
            // is set. If no match is found, the method is left unchanged.
            if (!cur.TryGotoNext(MoveType.After, instr => instr.MatchStfld<Session>("RespawnPoint"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Entities.ChangeRespawnCrossRoom", $"IL@{cur.Index}: Hook failed to find stfld session.RespawnPoint = ... in ChangeRespawnTrigger.OnEnter");
                return;
            }
            Logger.Log("Bitsbolts.Entities.ChangeRespawnCrossRoom", $"IL@{cur.Index}: Adding delegate in ChangeRespawnTrigger.OnEnter to mod after session.RespawnPoint = ...");
            cur.Emit(OpCodes.Ldarg_0);
            // This runs for every ChangeRespawnTrigger. Ordinary ones clear the stored room so
            // that a later death doesn't teleport to a stale room.
            cur.EmitDelegate<Action<ChangeRespawnTrigger>>(trigger => {
                if (trigger is ChangeRespawnCrossRoom changeRespawnCrossRoom) {
                    Level level = changeRespawnCrossRoom.Scene as Level;
                    LevelData respawnLevel = level.Session.MapData.GetAt(changeRespawnCrossRoom.Target);
                    MainModule.Session.RespawnPointLevel = respawnLevel.Name;
                } else {
                    MainModule.Session.RespawnPointLevel = null;
                }
            });
        }

        private static void ILPlayerDeadBodyEnd(ILContext il) {
            ILCursor cur = new ILCursor(il);
            // MoveType.Before leaves the action about to be assigned on the stack; Ldarg_0 adds
            // the body, and the delegate returns the action that is actually stored.
            if (!cur.TryGotoNext(MoveType.Before, instr => instr.MatchStfld<PlayerDeadBody>("DeathAction"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.Entities.ChangeRespawnCrossRoom", $"IL@{cur.Index}: Hook failed to find stfld this.DeathAction = ... in PlayerDeadBody.End");
                return;
            }
            Logger.Log("Bitsbolts.Entities.ChangeRespawnCrossRoom", $"IL@{cur.Index}: Adding delegate in PlayerDeadBody.End to mod this.DeathAction = ...");
            cur.Emit(OpCodes.Ldarg_0);
            cur.EmitDelegate<Func<Action, PlayerDeadBody, Action>>((orig, body) => {
                Level level = body.Scene as Level;
                // With no respawn point or no stored room, the game's own death action is kept,
                // and the stored name is cleared.
                if (level.Session.RespawnPoint == null || MainModule.Session.RespawnPointLevel == null) {
                    MainModule.Session.RespawnPointLevel = null;
                    return orig;
                }
                // The name is read and cleared when the action runs, then the body's private
                // player is teleported to that room at the exact respawn point.
                return () => {
                    string respawnLevel = MainModule.Session.RespawnPointLevel;
                    MainModule.Session.RespawnPointLevel = null;
                    level.TeleportToExact(DynamicData.For(body).Get<Player>("player"), respawnLevel, Player.IntroTypes.Respawn, level.Session.RespawnPoint);
                };
            });
        }

        private static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
            if (MainModule.Session != null && MainModule.Session.RespawnPointLevel != null) {
                string respawnLevel = MainModule.Session.RespawnPointLevel;
                MainModule.Session.RespawnPointLevel = null;
                // The stored name is used up by any load. The room is switched only for intro
                // types other than None, Transition and Respawn, and only when it differs; Respawn
                // deaths go through the teleport action instead.
                if (level.Session.RespawnPoint != null &&
                    playerIntro != Player.IntroTypes.None && playerIntro != Player.IntroTypes.Transition &&
                    playerIntro != Player.IntroTypes.Respawn && level.Session.Level != respawnLevel) {
                    level.Session.Level = respawnLevel;
                }
            }
            orig(level, playerIntro, isFromLoader);
        }

        private static void OnLevelExitBegin(On.Celeste.LevelExit.orig_Begin orig, LevelExit exit) {
            DynamicData exitData = DynamicData.For(exit);
            // The mode is a private field read through DynamicData. Only these three modes clear
            // the stored room, so restarts begin from the normal spawn.
            switch (exitData.Get<LevelExit.Mode>("mode")) {
                case LevelExit.Mode.GiveUp:
                case LevelExit.Mode.GoldenBerryRestart:
                case LevelExit.Mode.Restart:
                    MainModule.Session.RespawnPointLevel = null;
                    break;
            }
            // Original
            orig(exit);
        }
    }
}
