/*
 * Overrides the level's Bounds property while any player touches one of these triggers. A static
 * hook on the Bounds getter is created at load and disposed at unload. On each read, the hook asks
 * every tracked player for the first ChangeLevelBounds it collides with and returns that trigger's
 * node-defined rectangle, or the normal bounds if there is none.
 */
using Bitsbolts.Components;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using System.Reflection;

namespace Bitsbolts.Triggers {
    /// <summary>
    /// Changes the level's bounds while a player is inside it.
    /// </summary>
    [CustomEntity("Bitsbolts/ChangeLevelBounds")]
    [Tracked(false)]
    public class ChangeLevelBounds : Trigger {

        private delegate Rectangle OnGetLevelBoundsDelegate(Level level);
        private static Hook OnGetLevelBoundsHook;
        protected Rectangle TargetBounds;

        public ChangeLevelBounds(EntityData data, Vector2 offset) : base(data, offset) {
            // The first two nodes are opposite corners, shifted by the room offset and truncated
            // to whole pixels.
            this.TargetBounds = Util.RectangleFromCorners(data.Nodes[0] + offset, data.Nodes[1] + offset);
            var flags = Parsing.ParseFlagstrs(data.Attr("flags", ""), true);
            if (flags.Count > 0) Add(new FlagstrTrigger(flags));
        }

        [OnLoad]
        private static void Load() {
            // The handler is looked up by its name, so this string must match the method name
            // below.
            OnGetLevelBoundsHook = new Hook(
                typeof(Level).GetProperty("Bounds").GetGetMethod(),
                typeof(ChangeLevelBounds).GetMethod("OnGetLevelBounds", BindingFlags.Static | BindingFlags.NonPublic)
                );
        }

        [OnUnload]
        private static void Unload() {
            OnGetLevelBoundsHook.Dispose();
        }

        private static Rectangle OnGetLevelBounds(OnGetLevelBoundsDelegate orig, Level level) {
            // orig runs on every read, even when a trigger's bounds are returned instead.
            Rectangle res = orig(level);
            // if a player collides with a ChangeLevelBounds trigger, use that trigger's bounds
            foreach (Entity entity in level.Tracker.GetEntities<Player>()) {
                // CollideFirst finds candidates through the Tracker, which the Tracked attribute
                // on this class enables.
                ChangeLevelBounds bounds = entity.CollideFirst<ChangeLevelBounds>();
                if (bounds != null) return bounds.TargetBounds;
            }
            return res;
        }
    }
}
