/*
 * Level helpers for moving the player: a full teleport that reloads the room, and a seamless shift
 * that moves the camera, player, hair, followers and looping backdrops by one delta.
 * BackdropOffset records the backdrop shifts, and a LoadLevel hook undoes them on loads other than
 * transition, respawn and reflect. The Tracker initialize hook registers Leader and its
 * subclasses, which TeleportSeamlessly needs in order to find leaders through the Tracker.
 */
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;
using System.Linq;

namespace Bitsbolts {
    static class LevelExt {
        // Backdrop offset exists because strawberry fades, making it impossible to not reset the backdrop position.
        static Dictionary<Backdrop, Vector2> BackdropOffset = new Dictionary<Backdrop, Vector2>();
        [OnLoad]
        public static void Load() {
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
            On.Monocle.Tracker.Initialize += TrackerInitialize;
        }
        [OnUnload]
        public static void Unload() {
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
            On.Monocle.Tracker.Initialize -= TrackerInitialize;
        }

        private static void TrackerInitialize(On.Monocle.Tracker.orig_Initialize orig) {
            orig();
            // Added after the original initialization, each time the Tracker initializes.
            MonocleExt.TrackComponent<Leader>(true);
        }

        /// <summary>
        /// Strawberries are stored before the player is removed and restored after the update, so
        /// followers survive the room unload. Without a target, the respawn point is the level's
        /// spawn point nearest (0,0).
        /// </summary>
        public static void TeleportToExact(this Level level, Player player, string nextLevel, Player.IntroTypes introType, Vector2? target = null) {
            Leader.StoreStrawberries(player.Leader);

            // Cache player position before teleporting to get hair move delta later
            Vector2 playerPrevPosition = player.Position;

            level.Remove(player);
            level.UnloadLevel();
            level.Session.Level = nextLevel;

            level.Session.RespawnPoint = target ?? level.GetSpawnPoint(Vector2.Zero);
            // A Transition intro keeps the same Player. It is placed at the respawn point, its
            // hair is shifted by the same move so it does not stretch, its landing is muffled, and
            // it is re-added before loading. Other intros let LoadLevel spawn a new Player, which
            // is fetched from the Tracker.
            if (introType == Player.IntroTypes.Transition) {
                player.Position = level.Session.RespawnPoint.Value;
                player.Hair.MoveHairBy(player.Position - playerPrevPosition);
                player.MuffleLanding = true;
                level.Add(player);
                level.LoadLevel(Player.IntroTypes.Transition);
                // UpdateLists applies the pending adds, so the player and the room's entities are
                // in the entity lists before the camera and update steps.
                level.Entities.UpdateLists();
            } else {
                level.LoadLevel(introType);
                level.Entities.UpdateLists();
                player = level.Tracker.GetEntity<Player>();
            }
            // The camera snaps to the player's target, and one Update settles the new room before
            // strawberries are restored.
            level.Camera.Position = player.CameraTarget;
            level.Update();
            Leader.RestoreStrawberries(player.Leader);
        }
        internal static void TeleportSeamlessly(this Level level, Player player, Vector2 delta) {
            // Move camera and player
            level.Camera.Position += delta;
            player.Position += delta;

            // Move player hair
            player.Hair.MoveHairBy(delta);

            // Move leader
            foreach (Leader leader in level.Tracker.GetComponents<Leader>()) {
                // Past points are shifted too, so followers keep trailing along the moved path.
                for (int i = 0; i < leader.PastPoints.Count; i++) {
                    leader.PastPoints[i] += delta;
                }
                foreach (Follower follower in leader.Followers) {
                    // Null follower entries are skipped.
                    if (follower != null)
                        follower.Entity.Position += delta;
                }
            }
            // Move Backdrops
            foreach (Backdrop backdrop in level.Background.Backdrops.Concat(level.Foreground.Backdrops)) {
                Vector2 backdropDelta = Vector2.Zero;
                // Only looping axes move, scaled by Scroll; e.g. delta.X 320 with Scroll.X 0.5
                // moves the backdrop 160 and records 160. Non-looping backdrops are left in place.
                if (backdrop.LoopX) {
                    backdrop.Position.X += backdropDelta.X = delta.X * backdrop.Scroll.X;
                }
                if (backdrop.LoopY) {
                    backdrop.Position.Y += backdropDelta.Y = delta.Y * backdrop.Scroll.Y;
                }
                // Only backdrops that actually moved get an entry, so the undo touches nothing
                // else.
                if (backdropDelta != Vector2.Zero) {
                    if (BackdropOffset.ContainsKey(backdrop)) BackdropOffset[backdrop] += backdropDelta;
                    else BackdropOffset[backdrop] = backdropDelta;
                }
            }
        }
        static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes intro, bool isFromLoader) {
            // On other intros, accumulated offsets are subtracted to put backdrops back, then
            // cleared. Transition, respawn and reflect loads keep the shifted positions.
            if (intro != Player.IntroTypes.Transition && intro != Player.IntroTypes.Respawn && intro != Player.IntroTypes.Reflect) {
                foreach (KeyValuePair<Backdrop, Vector2> item in BackdropOffset) {
                    Backdrop backdrop = item.Key;
                    Vector2 delta = item.Value;
                    backdrop.Position -= delta;
                }
                BackdropOffset.Clear();
            }
            orig(level, intro, isFromLoader);
        }
    }
}
