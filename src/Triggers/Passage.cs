/*
 * Opens a set of extra rooms while the player is inside this trigger, and moves the player into
 * one of them once they reach it. Room names are stored at construction and resolved to level data
 * when the trigger joins a level. Entering and leaving both defer their work to the end of the
 * frame: entering hands to OpenPassage the rooms of every triggered passage that GetPassageLevels
 * does not already report, and leaving hands to ClosePassage this trigger's rooms that nothing
 * else still needs. Update schedules CrossPassage when the player's center lies in one of those
 * rooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using Monocle.Ext;
using MonoMod.Utils;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/Passage")]
    [Tracked]
    public class Passage : Trigger {
        internal string roomString;
        internal HashSet<LevelData> Rooms = new();
        internal bool PlayerTransition;

        public Passage(EntityData data, Vector2 offset) : base(data, offset) {
            roomString = data.Attr("rooms", string.Empty);
            PlayerTransition = data.Bool("playerTransition");
            Add(new Components.NoCleanupTrigger());

            Dictionary<string, bool> flags = Parsing
                .ParseFlagstrs(data.Attr("flags", string.Empty));
            // The flag component is attached only when at least one flag was parsed.
            if (flags.Count > 0) Add(new Components.FlagstrTrigger(flags));
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            // With an empty "rooms" attribute, Rooms stays empty. Level names can only be
            // resolved here, once the scene's map data is available.
            if (roomString != string.Empty) {
                // The parsed dictionary's values become a set, so a room listed twice is stored
                // once.
                Rooms = Parsing.ParseLevelsList(roomString, (scene as Level).Session.MapData)
                    .Values.ToHashSet();
            }
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            Level level = Scene as Level;
            // Delayed by one frame to allow OnLeave to run first (to handle previous passages)
            level.OnEndOfFrame += () => {
                HashSet<LevelData> previouslyActive = level.GetPassageLevels().ToHashSet();
                HashSet<LevelData> nowOpening = new();

                foreach (var entity in level.Tracker.GetEntities<Passage>()) {
                    Passage passage = (Passage) entity;
                    if (passage.Triggered) {
                        nowOpening.UnionWith(passage.Rooms);
                    }
                }

                // Only rooms not already reported are passed on: if A is already active and the
                // triggered passages list A and B, only B is opened.
                nowOpening.ExceptWith(previouslyActive);
                Logger.Log("Bitsbolts.Triggers.Passage", $"Opening passages: [{string.Join(",", nowOpening.Select((LevelData room) => room.Name))}]");
                level.OpenPassage(nowOpening.ToList());
            };
        }

        public override void Update() {
            base.Update();
            Level level = Scene as Level;
            Player player = level.Tracker.GetEntity<Player>();
            if (player == null) return;
            // Only the first matching room schedules a crossing, because of the break below.
            foreach (LevelData passageLevel in Rooms.Intersect(level.GetPassageLevels())) {
                // Skipping the current room keeps the player from crossing into the room they
                // already occupy.
                if (passageLevel != level.Session.LevelData
                    && Util.Contains(passageLevel.Bounds, player.Center)) {
                    
                    level.OnEndOfFrame += () => {
                        level.CrossPassage(passageLevel, PlayerTransition);
                    };
                    break;
                }
            }

        }

        public override void OnLeave(Player player) {
            base.OnLeave(player);
            Level level = Scene as Level;
            // Delayed by one frame; all passages that will exist must be activated and in a Passage
            // trigger first. Runs after opening new ones.
            level.OnEndOfFrame += () => {
                HashSet<LevelData> active = level.GetPassageLevels().ToHashSet();
                HashSet<LevelData> needed = new();
                // The current room is always needed, so it is never closed.
                needed.Add(level.Session.LevelData);

                foreach (Entity entity in level.Tracker.GetEntities<Passage>()) {
                    Passage passage = (Passage) entity;
                    // This trigger is skipped, so its own rooms are kept only if another triggered
                    // passage lists them.
                    if (passage != this && passage.Triggered) {
                        needed.UnionWith(passage.Rooms);
                    }
                }

                // Example: Rooms {A, B}, another triggered passage lists B, active {A, B, C};
                // closing is {A}.
                IEnumerable<LevelData> closing = Rooms.Except(needed).Intersect(active);
                Logger.Log("Bitsbolts.Triggers.Passage", $"Closing passages: [{string.Join(",", closing.Select((LevelData room) => room.Name))}]");
                level.ClosePassage(closing.ToList());
            };
        }
    }
}
