/*
 * Keeps the passage of every map room near the camera open while the player moves, and closes
 * rooms that leave view. Each frame Update queues OnEndOfFrame, which tests every room in the map
 * against the camera bounds widened by a margin, opens newly visible rooms, and records them in
 * PassagesInView. It then crosses into the first open room, other than the current one, that holds
 * the player's centre, and finally closes rooms that have dropped out of view. CloseAll closes
 * everything at once except the current room. The current session room is excluded from both
 * closing paths.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bitsbolts.Entities
{
    [Tracked(false)]
    [CustomEntity("Bitsbolts/PassageController")]
    public class PassageController : Entity
    {
        /// <summary>
        /// Rooms whose passages this controller has opened and not yet closed; it is compared
        /// against each frame's visibility test to find what to open or close.
        /// </summary>
        protected HashSet<LevelData> PassagesInView = new HashSet<LevelData>();

        public PassageController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Visible = false;
            // Persistent keeps the controller in the scene across room transitions, so
            // PassagesInView survives them.
            Tag |= Tags.Persistent | PassageExt.Tags.Lucid;
        }

        public PassageController() : base(Vector2.Zero)
        {
            Visible = false;
            Tag |= Tags.Persistent | PassageExt.Tags.Lucid;
        }

        public void CloseAll(Level level)
        {
            // The current room is taken out first so it is never passed to ClosePassage.
            PassagesInView.Remove(level.Session.LevelData);
            Logger.Log(LogLevel.Info, "Bitsbolts.Entities.PassageControllers", $"Closing passages: [{string.Join(",", PassagesInView.Select(room => room.Name))}]");
            PassageExt.ClosePassage(level, PassagesInView.ToList());
            PassagesInView.Clear();
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // Queues the first end-of-frame check as soon as the controller is in the scene.
            Update();
        }

        public override void Update()
        {
            base.Update();
            // Runs the passage check after the frame's updates, so it sees the camera and player
            // where they end up.
            Scene.OnEndOfFrame += OnEndOfFrame;
        }

        public void OnEndOfFrame()
        {
            if (!(Scene is Level level) || !Active)
                return;

            Camera cam = level.Camera;
            Player player = level.Tracker.GetEntity<Player>();
            if (player == null)
                return;
            float margin = 32f;

            HashSet<LevelData> opening = new HashSet<LevelData>();
            HashSet<LevelData> closing = new HashSet<LevelData>();
            foreach (LevelData room in level.Session.MapData.Levels)
            {
                int levelmaxx = room.Bounds.X + room.Bounds.Width;
                int levelmaxy = room.Bounds.Y + room.Bounds.Height;
                // Rectangle overlap with a 32 pixel margin: with cam.Left 100 and a room ending at
                // x 70, 68 <= 70 counts as in view, so rooms just off screen open early.
                if (cam.Left - margin <= levelmaxx && cam.Top - margin <= levelmaxy && room.Bounds.X <= cam.Right + margin && room.Bounds.Y <= cam.Bottom + margin)
                {
                    if (!PassagesInView.Contains(room))
                        opening.Add(room);
                }
                else if (PassagesInView.Contains(room))
                {
                    closing.Add(room);
                }
            }

            closing.ExceptWith(opening);

            if (opening.Count > 0)
            {
                Logger.Log(LogLevel.Info, "Bitsbolts.Entities.PassageControllers", $"Opening passages: [{string.Join(",", opening.Select(room => room.Name))}]");
                PassageExt.OpenPassage(level, opening.ToList());
                PassagesInView.UnionWith(opening);
            }

            foreach (LevelData levelData in PassagesInView)
            {
                if (levelData == level.Session.LevelData)
                    continue;
                // Only the first matching room is crossed, because the loop breaks after one
                // crossing per frame.
                if (Util.Contains(levelData.Bounds, player.Center))
                {
                    PassageExt.CrossPassage(level, levelData, true);
                    break;
                }
            }

            if (closing.Count > 0)
            {
                // Guards against closing the room the player now stands in.
                closing.Remove(level.Session.LevelData);
                Logger.Log(LogLevel.Info, "Bitsbolts.Entities.PassageControllers", $"Closing passages: [{string.Join(",", closing.Select(room => room.Name))}]");
                PassageExt.ClosePassage(level, closing.ToList());
                PassagesInView.ExceptWith(closing);
            }
        }
    }
}
