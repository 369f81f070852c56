using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using static Bitsbolts.Util;
using System.Collections.Generic;
using Logger = Celeste.Mod.Logger;
using Monocle;

namespace Bitsbolts.Triggers
{
    [CustomEntity("Bitsbolts/BlockLedgeHop")]
    [Tracked(inherited: false)]
    public class BlockLedgeHop : Trigger
    {
        public BlockLedgeHop(EntityData data, Vector2 offset) : base(data, offset)
        {
            // The trigger needs no per-frame update; the LedgeBlocker component does the work.
            Active = false;

            Add(new LedgeBlocker());

            Dictionary<string, bool> flags = Parsing.ParseFlagstrs(data.Attr("flags", string.Empty), true);

            // Flag conditions are attached only when some were given.
            if (flags.Count > 0)
                Add(new Bitsbolts.Components.FlagstrCollidable(flags));
        }
    }
}
