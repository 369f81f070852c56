using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Bitsbolts.Entities {
    /// <summary>
    /// A strawberry that follows the player once touched and is collected only when a
    /// GrablessBerryCollect trigger queues it.
    /// </summary>
    [CustomEntity("Bitsbolts/GrablessBerry")]
    public class GrablessBerry : Strawberry {
        private bool collectQueued;

        public GrablessBerry(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, gid) { }

        internal void QueueCollect() {
            collectQueued = true;
        }

        /// <summary>
        /// Collects on the next update, so the follower list is not changed while the trigger walks it.
        /// </summary>
        public override void Update() {
            base.Update();
            if (collectQueued) {
                collectQueued = false;
                OnCollect();
            }
        }
    }
}
