using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/ChangeLevelBounds")]
    [Tracked]
    public class ChangeLevelBounds : Celeste.Trigger {
        private Rectangle targetBounds;

        private Bitsbolts.Components.ChangeLevelBounds component;

        public ChangeLevelBounds(Celeste.EntityData data, Vector2 offset) : base(data, offset) {
            // Nodes[0] and Nodes[1] are opposite corners of the camera bounds; the entity must
            // have at least two nodes or this throws.
            targetBounds = Util.RectangleFromCorners(data.Nodes[0] + offset, data.Nodes[1] + offset);
            Dictionary<string, bool> flags = Parsing.ParseFlagstrs(data.Attr("flags"));
            if (flags.Count > 0) {
                Add(new Components.FlagstrTrigger(flags));
            }
        }

        public override void OnEnter(Celeste.Player player) {
            base.OnEnter(player);
            // Only one component per trigger is added, so re-entering without leaving does not
            // stack bounds.
            if (component == null) {
                player.Add(component = new Components.ChangeLevelBounds(targetBounds));
            }
        }

        public override void OnLeave(Celeste.Player player) {
            base.OnLeave(player);
            // Removing the component on leave restores the previous bounds; the field is cleared
            // so the next entry adds a fresh one.
            if (component != null) {
                component.RemoveSelf();
                component = null;
            }
        }
    }
}
