/*
 * Shifts the player seamlessly while they stay inside this trigger, by the distance from the
 * trigger's position to its first node. It can optionally be gated by a flag string, and it
 * carries a transition component.
 */
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Monocle.Ext;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/SeamlessTeleport")]
    [Tracked]
    public class SeamlessTeleport : Trigger {
        internal Vector2 Target;

        public SeamlessTeleport(EntityData data, Vector2 offset) : base(data, offset) {
            // First node in world coordinates; only the first one is used.
            Target = data.NodesOffset(offset)[0];

            Dictionary<string, bool> flags = Parsing
                .ParseFlagstrs(data.Attr("flags", string.Empty));
            if (flags.Count > 0) Add(new Components.FlagstrTrigger(flags));
            
            Add(new Components.TransitionTrigger());
        }

        public override void OnStay(Player player) {
            base.OnStay(player);
            (Scene as Level).TeleportSeamlessly(player, Target - Position);
        }
    }
}
