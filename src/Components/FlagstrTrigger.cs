/*
 * Makes a Trigger's collidability follow session flags by adding a FlagstrCollidable to the same
 * entity, with OnCollidableChange as its callback.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Celeste;
using Monocle;

namespace Bitsbolts.Components {
    [Tracked]
    public class FlagstrTrigger : Component {
        private Dictionary<string, bool> flags;
        internal Action<bool> OnChange;
        internal Components.FlagstrCollidable Listener;

        internal FlagstrTrigger(Dictionary<string, bool> flags): base(false, false) {
            this.flags = flags;
            OnChange = _ => {};
        }

        internal FlagstrTrigger(Dictionary<string, bool> flags, Action<bool> onChange): base(false, false) {
            this.flags = flags;
            OnChange = onChange;
        }

        public override void Added(Entity entity) {
            base.Added(entity);
            entity.Add(Listener = new FlagstrCollidable(flags, OnCollidableChange));
        }

        public void OnCollidableChange(bool collidable) {
            // Expects the owning entity to be a Celeste Trigger.
            var entity = Entity as Celeste.Trigger;
            // When the trigger is switched off while the player is inside, OnLeave is called (if a
            // player exists) and Triggered is cleared. This lets the trigger's leave handling run
            // even though the player never walked out.
            if (!collidable && entity.Triggered) {
                Player player = Scene.Tracker.GetEntity<Player>();
                if (player != null)
                    entity.OnLeave(player);
                entity.Triggered = false;
            }
            OnChange(collidable);
        }

        public override void Removed(Entity entity) {
            if (Listener != null) {
                Listener.RemoveSelf();
                Listener = null;
            }
            base.Removed(entity);
        }
    }
}
