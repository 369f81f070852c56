/*
 * Marks triggers that the player should not clean up. Two hooks, installed on load and removed on
 * unload, strip every trigger carrying this component from the player's private triggersInside
 * set. This happens before the original CleanUpTriggers or Removed runs, so those methods never
 * see such triggers.
 */
using MonoMod.Utils;
using Monocle;
using Celeste;
using System.Collections.Generic;

namespace Bitsbolts.Components {
    public class NoCleanupTrigger : Component {
        public NoCleanupTrigger(): base(false, false) { }

        [OnLoad]
        public static void Load() {
            On.Celeste.Player.CleanUpTriggers += OnPlayerCleanUpTriggers;
            On.Celeste.Player.Removed += OnPlayerRemoved;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Player.CleanUpTriggers -= OnPlayerCleanUpTriggers;
            On.Celeste.Player.Removed -= OnPlayerRemoved;
        }

        private static void OnPlayerCleanUpTriggers(On.Celeste.Player.orig_CleanUpTriggers orig, Player player) {
            // DynamicData reads the private field by name; the set is edited in place, so the
            // player also stops tracking these triggers as entered.
            DynamicData data = DynamicData.For(player);
            data.Get<HashSet<Trigger>>("triggersInside").RemoveWhere(trigger => trigger.Get<NoCleanupTrigger>() != null);
            orig(player);
        }

        private static void OnPlayerRemoved(On.Celeste.Player.orig_Removed orig, Player player, Scene scene) {
            DynamicData data = DynamicData.For(player);
            data.Get<HashSet<Trigger>>("triggersInside").RemoveWhere(trigger => trigger.Get<NoCleanupTrigger>() != null);
            orig(player, scene);
        }
    }
}
