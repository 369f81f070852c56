/*
 * Detours the Level.Bounds getter. If any tracked Player carries this component, the first one
 * found supplies its stored rectangle instead of the level's real bounds.
 */
using FMOD.Studio;
using Celeste;
using Celeste.Mod;
using MonoMod.RuntimeDetour;
using Microsoft.Xna.Framework;
using Monocle;

namespace Bitsbolts.Components {
    [Tracked(false)]
    public class ChangeLevelBounds : Monocle.Component{

        private static Hook OnGetLevelBoundsHook;
        private Rectangle targetBounds;

        internal ChangeLevelBounds(Rectangle targetBounds) : base(false, false) {
            this.targetBounds = targetBounds;
        }

        [OnLoad]
        private static void Load() {
            // The detour target is looked up by name as a non-public static method, so renaming
            // OnGetLevelBounds breaks loading.
            OnGetLevelBoundsHook = new Hook(typeof(Level).GetProperty("Bounds").GetGetMethod(), typeof(ChangeLevelBounds).GetMethod("OnGetLevelBounds", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
        }

        [OnUnload]
        private static void Unload() {
            OnGetLevelBoundsHook.Dispose();
        }

        private delegate Rectangle OnGetLevelBoundsDelegate(Level level);
        private static Rectangle OnGetLevelBounds(OnGetLevelBoundsDelegate orig, Level level) {
            // The original getter runs on every call, even when its result is then replaced.
            Rectangle originalBounds = orig(level);

            foreach (Entity entity in level.Tracker.GetEntities<Player>()) {
                ChangeLevelBounds e = entity.Get<ChangeLevelBounds>();
                // Only the first player with the component counts; any others are ignored.
                if (e != null) return e.targetBounds;
            }

            return originalBounds;
        }
    }
}
