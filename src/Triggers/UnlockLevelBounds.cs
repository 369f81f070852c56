/*
 * Lets the player leave the level bounds while inside this trigger by clearing
 * Player.EnforceLevelBounds, which is set again on leaving. On removal it is set again only if no
 * other such trigger is triggered. A hook on Player.ClimbBoundsCheck makes that check pass
 * whenever bounds are not enforced. Load and Unload attach and detach the hook.
 */
using Celeste.Mod.Entities;
using System.Linq;
using Bitsbolts.Components;

namespace Bitsbolts.Triggers;

[CustomEntity("Bitsbolts/UnlockLevelBounds")]
[Tracked(false)]
public class UnlockLevelBounds : Trigger
{
    public UnlockLevelBounds(EntityData data, Vector2 offset) : base(data, offset)
    {
        var tFlags = Parsing.ParseFlagstrs(data.Attr("flags", ""), true);
        if (tFlags.Count > 0) {
            Add(new FlagstrTrigger(tFlags));
        }
    }

    [OnLoad]
    static internal void Load()
    {
        On.Celeste.Player.ClimbBoundsCheck += OnClimbBoundsCheck;
    }

    [OnUnload]
    static internal void Unload()
    {
        On.Celeste.Player.ClimbBoundsCheck -= OnClimbBoundsCheck;
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);

        player.EnforceLevelBounds = false;
    }

    public override void OnStay(Player player)
    {
        base.OnStay(player);

        // Cleared again on every frame the player stays inside, not only on entry.
        player.EnforceLevelBounds = false;
    }

    public override void OnLeave(Player player)
    {
        base.OnLeave(player);

        player.EnforceLevelBounds = true;
    }

    public override void Removed(Monocle.Scene scene)
    {
        // This trigger is excluded because it is leaving. Bounds come back for every player only
        // when no other UnlockLevelBounds is still triggered.
        if (scene.Tracker.GetEntities<UnlockLevelBounds>().All(trig => trig == this || !(trig as UnlockLevelBounds).Triggered))
        {
            foreach (Player player in scene.Tracker.GetEntities<Player>())
            {
                player.EnforceLevelBounds = true;
            }
        }

        base.Removed(scene);
    }

    static bool OnClimbBoundsCheck(On.Celeste.Player.orig_ClimbBoundsCheck orig, Player player, int direction)
    {
        // Short-circuits, so the original check never runs while bounds are off.
        return !player.EnforceLevelBounds || orig.Invoke(player, direction);
    }
}
