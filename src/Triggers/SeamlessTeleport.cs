using Celeste.Mod.Entities;
using static Bitsbolts.Components;

namespace Bitsbolts.Triggers;

[CustomEntity("Bitsbolts/SeamlessTeleport")]
[Tracked(false)]
public class SeamlessTeleport : Trigger
{
    internal Vector2 Target;

    public SeamlessTeleport(EntityData data, Vector2 offset) : base(data, offset)
    {
        // Only the first node is used as the destination, and at least one node is required.
        Target = data.NodesOffset(offset)[0];

        var tFlags = Parsing.ParseFlagstrs(data.Attr("flags", ""), true);
        if (tFlags.Count > 0) {
            Add(new FlagstrTrigger(tFlags));
        }
        Add(new TransitionTrigger(false));
    }

    public override void OnStay(Player player)
    {
        base.OnStay(player);

        (Scene as Level).TeleportSeamlessly(player, Target - Position);
    }
}
