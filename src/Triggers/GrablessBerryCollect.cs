/*
 * Trigger that, on player entry, queues collection of every GrablessBerry among the player's
 * followers. A flag component is attached when the flags attribute is non-empty.
 */
using Bitsbolts.Entities;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Monocle;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/GrablessBerryCollect")]
    public class GrablessBerryCollect : Celeste.Trigger {

        public GrablessBerryCollect(Celeste.EntityData data, Vector2 offset) : base(data, offset) {
            Dictionary<string, bool> flags = Parsing.ParseFlagstrs(data.Attr("flags"));
            if (flags.Count > 0) {
                Add(new Components.FlagstrTrigger(flags));
            }
        }

        public override void OnEnter(Celeste.Player player) {
            // Followers that are not GrablessBerry entities are skipped.
            foreach (Celeste.Follower follower in player.Leader.Followers) {
                if (follower.Entity is GrablessBerry berry) {
                    berry.QueueCollect();
                }
            }
        }
    }
}
