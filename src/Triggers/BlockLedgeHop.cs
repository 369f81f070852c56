/*
 * Trigger that carries a LedgeBlocker component and an optional flag condition, and is tracked so
 * it can be found by type.
 */
using Bitsbolts.Components;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/BlockLedgeHop")]
    [Tracked(false)]
    public class BlockLedgeHop : Trigger {
        public BlockLedgeHop(EntityData data, Vector2 offset) : base(data, offset) {
            // Inactive, so Monocle skips this entity's Update each frame.
            Active = false;
            Add(new LedgeBlocker());
            var flags = Parsing.ParseFlagstrs(data.Attr("flags", ""), true);
            if (flags.Count > 0) Add(new FlagstrCollidable(flags));
        }
    }
}
