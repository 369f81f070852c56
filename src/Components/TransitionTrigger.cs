using Celeste;
using Monocle;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using System.Collections.Generic;

namespace Bitsbolts.Components {
    /// <summary>
    /// The game checks triggers only outside room transitions; a trigger carrying this component built
    /// with false still gets OnEnter, OnStay and OnLeave while the player moves through a transition.
    /// </summary>
    [Tracked(false)]
    public class TransitionTrigger : Component {
        public readonly bool IgnoreWhileTransitioning;

        public TransitionTrigger(bool ignoreWhileTransitioning = false) : base(false, false) {
            IgnoreWhileTransitioning = ignoreWhileTransitioning;
        }

        [OnLoad]
        public static void Load() {
            On.Celeste.Player.TransitionTo += OnPlayerTransitionTo;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Player.TransitionTo -= OnPlayerTransitionTo;
        }

        /// <summary>
        /// Runs after each transition step, with the same enter, stay and leave rules as the game's own
        /// trigger check.
        /// </summary>
        private static bool OnPlayerTransitionTo(On.Celeste.Player.orig_TransitionTo orig, Player player, Vector2 target, Vector2 direction) {
            bool done = orig(player, target, direction);
            HashSet<Trigger> triggersInside = DynamicData.For(player).Get<HashSet<Trigger>>("triggersInside");
            foreach (TransitionTrigger component in player.Scene.Tracker.GetComponentsCopy<TransitionTrigger>()) {
                if (component.IgnoreWhileTransitioning || !(component.Entity is Trigger trigger) || trigger.Scene == null)
                    continue;
                if (player.CollideCheck(trigger)) {
                    if (!trigger.Triggered) {
                        trigger.Triggered = true;
                        triggersInside.Add(trigger);
                        trigger.OnEnter(player);
                    }
                    trigger.OnStay(player);
                } else if (trigger.Triggered) {
                    triggersInside.Remove(trigger);
                    trigger.Triggered = false;
                    trigger.OnLeave(player);
                }
            }
            return done;
        }
    }
}
