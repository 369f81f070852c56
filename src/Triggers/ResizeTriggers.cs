using Celeste.Mod.Entities;
using MonoMod.Utils;
using System;
using System.Linq;
using static Bitsbolts.Components;
using static Bitsbolts.Util;

namespace Bitsbolts.Triggers;

/// <summary>
/// On awake, stretches every other trigger that overlaps this one so it covers the chosen region,
/// then removes itself.
/// </summary>
[CustomEntity("Bitsbolts/ResizeTriggers")]
public class ResizeTriggers : Trigger
{
    public readonly ResizeTriggersMode Mode;
    private Hitbox? resizeTarget;

    public ResizeTriggers(EntityData data, Vector2 offset) : base(data, offset)
    {
        switch (data.Attr("mode", "screen"))
        {
            case "this":
                Mode = ResizeTriggersMode.CoversThis;
                break;
            case "area":
                Mode = ResizeTriggersMode.CoversArea;
                break;
            case "screen":
            case "level":
                Mode = ResizeTriggersMode.CoversLevel;
                break;
            case "map":
                Mode = ResizeTriggersMode.CoversMap;
                break;
            case "infinite":
                Mode = ResizeTriggersMode.CoversInfinite;
                break;
        }

        // Area mode reads its two nodes as opposite corners of the region, so any other node count
        // is rejected.
        if (Mode == ResizeTriggersMode.CoversArea && data.Nodes.Length != 2)
        {
            throw new IndexOutOfRangeException("Bitsbolts/ResizeTriggers must have exactly 2 nodes when mode is covers area");
        }

        if (Mode == ResizeTriggersMode.CoversArea)
        {
            resizeTarget = HitboxFromCorners(data.Nodes[0] + offset, data.Nodes[1] + offset);
        }

        Add(new AwakePriority(-10));
    }

    public override void Awake(Monocle.Scene scene)
    {
        Celeste.Level level = scene as Celeste.Level;
        switch (Mode)
        {
            case ResizeTriggersMode.CoversThis:
                // Covers exactly this trigger's own box.
                resizeTarget = new(Collider.Width, Collider.Height, Position.X, Position.Y);
                break;
            case ResizeTriggersMode.CoversArea:
                break; // we already defined the resizeTarget from the constructor
            case ResizeTriggersMode.CoversLevel:
                resizeTarget = new(level.Session.LevelData.Bounds.Width, level.Session.LevelData.Bounds.Height, level.Session.LevelData.Bounds.X, level.Session.LevelData.Bounds.Y);
                break;
            case ResizeTriggersMode.CoversMap:
                resizeTarget = new(level.Session.MapData.Bounds.Width, level.Session.MapData.Bounds.Height, level.Session.MapData.Bounds.X, level.Session.MapData.Bounds.Y);
                break;
            case ResizeTriggersMode.CoversInfinite:
                // Spans -1e38 to +1e38 on each axis; a width of 2e38 stays under the float maximum
                // of about 3.4e38, so it does not overflow to infinity.
                resizeTarget = new(2e+38f, 2e+38f, -1e+38f, -1e+38f);
                break;
        }

        // for "level" and "map" mode we extend resizeTarget 24 pixels upwards and 12 pixels downwards
        if (Mode == ResizeTriggersMode.CoversLevel || Mode == ResizeTriggersMode.CoversMap)
        {
            // Example: a level at Y 0 and 180 tall becomes Y -24 and 216 tall, ending at 192.
            resizeTarget.Position.Y -= 24;
            resizeTarget.Height += 36;
        }

        Collidable = true; // temporarily make self collidable so we can check collision with other triggers
        foreach (Trigger resizedTrigger in scene.Tracker.GetEntities<Trigger>())
        {
            // Other resize triggers are never stretched, so each can still use its own original
            // box when it wakes.
            if (resizedTrigger is ResizeTriggers)
            {
                continue;
            }

            var rt_dynData = DynamicData.For(resizedTrigger);
            bool _collidableStateBefore = resizedTrigger.Collidable;
            resizedTrigger.Collidable = true; // temporarily make the resizedTrigger collidable too
            // The flag marks a trigger as already resized, so when resize triggers overlap, the
            // first to wake wins and later ones skip it.
            if (!(rt_dynData.Get<bool?>("_bitsbolts_resizedtrigger") ?? false) && CollideCheck(resizedTrigger))
            {
                rt_dynData.Set("_bitsbolts_resizedtrigger", (bool?)true);
                // The collider offset is zero, so the trigger's position becomes the region's
                // top-left corner.
                resizedTrigger.Collider = new Hitbox(resizeTarget.Width, resizeTarget.Height, 0, 0);
                resizedTrigger.Position.X = resizeTarget.Position.X;
                resizedTrigger.Position.Y = resizeTarget.Position.Y;
            }
            resizedTrigger.Collidable = _collidableStateBefore; // restore temporary change to other triggers collidability
        }
        Collidable = false;

        RemoveSelf();
    }
}
