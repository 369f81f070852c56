/*
 * Splits one placed rectangle into two half-size portal entities that point at each other across
 * the first node. In "x" mode the halves sit side by side, and in any other mode they are stacked.
 * Each portal keeps the full size along the other axis. The first portal sits at the entity's
 * position and targets the node. The second sits at the node plus the half offset and targets the
 * entity's position plus that offset. The dual entity itself is never active or visible and
 * removes itself once added, leaving only the two portals in the scene.
 */
using Bitsbolts.Triggers;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace Bitsbolts.Entities
{
    [Tracked()]
    [MapDataTracked("Bitsbolts/WorldPortalDual")]
    [CustomEntity("Bitsbolts/WorldPortalDual")]
    public class WorldPortalDual : Entity
    {
        internal SeamlessTeleport[] portals = new SeamlessTeleport[2];

        public WorldPortalDual(EntityData data, Vector2 offset) : base(data.Position+offset)
        {
            Visible = false;
            Active = false;
            // The names are swapped on purpose: "width" feeds each portal's Height and "height"
            // its Width below.
            int width = data.Height;
            int height = data.Width;
            Vector2 portalDelta = Vector2.Zero;
            if (data.Attr("mode", "x") == "x")
            {
                portalDelta = new Vector2(data.Width / 2, 0);
                // Example: a 32x16 entity in x mode gives two 16x16 portals, the second shifted 16
                // pixels right.
                height = data.Width / 2;
            }
            else
            {
                portalDelta = new Vector2(0, data.Height / 2);
                width = data.Height / 2;
            }
            // Both portals take the same "flags" value and need at least one node.
            portals[0] = new SeamlessTeleport(new EntityData() { Width = height, Height = width, Position = data.Position, Nodes = new Vector2[] { data.Nodes[0] }, Values = new Dictionary<string, object>() { { "flags", data.Attr("flags", string.Empty)} } }, offset);
            portals[1] = new SeamlessTeleport(new EntityData() { Width = height, Height = width, Position = data.Nodes[0] + portalDelta, Nodes = new Vector2[] { data.Position + portalDelta }, Values = new Dictionary<string, object>() { { "flags", data.Attr("flags", string.Empty) } } }, offset);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            RemoveSelf();
            foreach (SeamlessTeleport portal in portals)
                scene.Add(portal);
        }
    }
}
