/*
 * Ties an entity's Collidable flag to a set of session flags. When this component is added, it
 * attaches a FlagstrListener to the same entity. That listener's all-flags callback switches
 * collidability and then forwards the new state to OnChange. Because the listener fires on awake,
 * the entity starts with the right collidability. Removing this component also removes its
 * listener.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Bitsbolts.Components {
    [Tracked]
    public class FlagstrCollidable : Component {
        private Dictionary<string, bool> flags;
        internal Action<bool> OnChange;
        internal Components.FlagstrListener Listener;

        internal FlagstrCollidable(Dictionary<string, bool> flags): base(false, false) {
            this.flags = flags;
            // A no-op default lets OnAllFlags call OnChange without a null check.
            OnChange = _ => {};
        }

        internal FlagstrCollidable(Dictionary<string, bool> flags, Action<bool> onChange): base(false, false) {
            this.flags = flags;
            OnChange = onChange;
        }

        public override void Added(Entity entity) {
            base.Added(entity);
            entity.Add(Listener = new FlagstrListener() {
                Flags = flags,
                TriggerOnAwake = true,
                OnAll = OnAllFlags
            });
        }

        private void OnAllFlags(bool enabled) {
            if (Entity != null)
                Entity.Collidable = enabled;
            OnChange(enabled);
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
