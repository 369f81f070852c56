/*
 * Installs a global On-hook on Scene.AfterUpdate. In a Level, it calls each tracked
 * AfterUpdateHook's callback before the original AfterUpdate runs. An entity must be allowed by
 * its tags to update during pause, room transition or freeze.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using System;

namespace Bitsbolts.Components {
    [Tracked(false)]
    public class AfterUpdateHook : Component {

        internal Action Callback;

        internal AfterUpdateHook(Action callback) : base(true, false) {
            this.Callback = callback;
        }

        [OnLoad]
        internal static void Load() {
            On.Monocle.Scene.AfterUpdate += OnSceneAfterUpdate;
        }

        [OnUnload]
        internal static void Unload() {
            On.Monocle.Scene.AfterUpdate -= OnSceneAfterUpdate;
        }

        private static void OnSceneAfterUpdate(On.Monocle.Scene.orig_AfterUpdate orig, Scene scene) {
            // Scenes other than Level skip every callback and only run the original.
            if (!(scene is Level)) {
                orig(scene);
                return;
            }
            
            // Iterating a copy keeps the loop valid when a callback adds or removes hooks.
            foreach(AfterUpdateHook hook in scene.Tracker.GetComponentsCopy<AfterUpdateHook>()) {
                if(hook.Entity != null && hook.Entity.Active && hook.Active) {
                    if(!scene.Paused || hook.Entity.TagCheck(Tags.PauseUpdate)) {
                        if (!(scene as Level).Transitioning || hook.Entity.TagCheck(Tags.TransitionUpdate)) {
                            // TagCheck tests the combined mask, so during a freeze either
                            // FrozenUpdate or PauseUpdate is enough.
                            if (!(scene as Level).Frozen || hook.Entity.TagCheck(Tags.FrozenUpdate | Tags.PauseUpdate)) {
                                hook.Callback();
                            }
                        }
                    }
                }
            }

            // The original AfterUpdate runs only after all callbacks, so their changes land before
            // the scene's own after-update work.
            orig(scene);
        }
    }
}
