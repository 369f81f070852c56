/*
 * Adds an AwakePriority(-15) component to each entity whose runtime type is vitmod.TriggerTrigger,
 * right after its own Added runs. The type is matched by its full name string, so no reference to
 * that mod is needed.
 */
using Bitsbolts.Components;
using Monocle;

namespace Bitsbolts {
    public static class ModCompat {
        [OnLoad]
        public static void Load() {
            On.Monocle.Entity.Added += OnEntityAdded;
        }

        [OnUnload]
        public static void Unload() {
            On.Monocle.Entity.Added -= OnEntityAdded;
        }

        private static void OnEntityAdded(On.Monocle.Entity.orig_Added orig, Entity entity, Scene scene) {
            orig(entity, scene);
            if (entity.GetType().FullName == "vitmod.TriggerTrigger") {
                entity.Add(new AwakePriority(-15));
            }
        }
    }
}
