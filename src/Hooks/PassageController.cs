/*
 * Keeps one Bitsbolts PassageController entity in the current level, matching the
 * PassagesController setting. On level load, one is added if the setting is on and none exists.
 * When the setting changes, a temporary entity runs a coroutine that, a frame later, adds or
 * removes controllers and then removes itself.
 */
using System.Collections;
using Bitsbolts.Entities;
using Celeste;
using Celeste.Mod;
using Monocle;

namespace Bitsbolts.Hooks {
    internal static class PassageController {
        [OnLoad]
        public static void Load() {
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
            ModuleSettings.OnPassagesControllerChange += OnPassagesControllerChange;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
            ModuleSettings.OnPassagesControllerChange -= OnPassagesControllerChange;
        }

        private static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
            orig(level, playerIntro, isFromLoader);
            if (MainModule.Settings.PassagesController) {
                // Adds a controller only on a fresh load with none present. Transitions and the
                // two passage intros keep the existing one.
                if (level.Tracker.GetEntities<Bitsbolts.Entities.PassageController>().Count == 0 && playerIntro != Player.IntroTypes.Transition && playerIntro != (Player.IntroTypes)PassageExt.IntroTypes.PassageOpen && playerIntro != (Player.IntroTypes)PassageExt.IntroTypes.PassageCross) {
                    level.Add(new Bitsbolts.Entities.PassageController());
                }
            }
        }

        /// <summary>
        /// After one frame, at end of frame, the setting is compared with the controllers present.
        /// If the setting is on and none exist, one is added; if it is off, each controller is
        /// deactivated, closed and removed. The helper entity is removed in every case, including
        /// when nothing changes.
        /// </summary>
        private static IEnumerator UpdateControllerRoutine(Level level, Entity entity) {
            yield return null; // wait one frame for setting update from esc menu

            level.OnEndOfFrame += () => {
                var controllers = level.Tracker.GetEntities<Bitsbolts.Entities.PassageController>();
                if (MainModule.Settings.PassagesController && controllers.Count == 0) {
                    level.Add(new Bitsbolts.Entities.PassageController());
                } else if (!MainModule.Settings.PassagesController && controllers.Count > 0) {
                    // Iterates a copy of the tracker's list, so removals cannot alter the list
                    // being looped over.
                    foreach (Bitsbolts.Entities.PassageController controller in new System.Collections.Generic.List<Entity>(controllers)) {
                        controller.Active = false;
                        controller.CloseAll(level);
                        level.Remove(controller);
                    }
                }
                level.Remove(entity);
            };
        }

        /// <summary>
        /// Acts only while the current scene is a Level; the setting argument is ignored and read
        /// again from Settings inside the coroutine.
        /// </summary>
        private static void OnPassagesControllerChange(bool setting) {
            if (Engine.Scene is Level level) {
                Entity entity = new Entity();
                entity.Add(new Coroutine(new SwapImmediately(UpdateControllerRoutine(level, entity))));
                level.Add(entity);
            }
        }
    }
}
