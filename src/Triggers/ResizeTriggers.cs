/*
 * Rewrites the colliders of other triggers when the level wakes up. Each one that overlaps this
 * trigger is given a shared target shape chosen by the "mode" attribute: this trigger's own box, a
 * rectangle or polygon from its nodes, the level bounds, the map bounds, or a near-infinite box.
 * Node-based shapes are built in the constructor and the rest in Awake. Awake then checks every
 * tracked non-ResizeTriggers trigger, tags each one it resizes so it is never resized twice, and
 * removes itself after this single pass.
 */
using System;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Monocle.Ext;
using MonoMod.Utils;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/ResizeTriggers")]
    public class ResizeTriggers : Trigger {
        /// <summary>
        /// Chosen from the "mode" attribute, which defaults to "screen"; an unrecognised string
        /// leaves Mode at the enum's default value.
        /// </summary>
        public readonly ResizeTriggersMode Mode;
        /// <summary>
        /// Shape in world coordinates that overlapping triggers take over; null until the
        /// constructor or Awake fills it, depending on Mode.
        /// </summary>
        private Collider? resizeTarget = null;

        public ResizeTriggers(EntityData data, Vector2 offset) : base(data, offset) {

            switch (data.Attr("mode", "screen")) {
            case "this":
                Mode = ResizeTriggersMode.CoversThis;
                break;
            case "area":
                Mode = ResizeTriggersMode.CoversAreaRect;
                break;
            case "area_polygon":
                Mode = ResizeTriggersMode.CoversAreaPolygon;
                break;
            case "screen":
            case "level":
                Mode = ResizeTriggersMode.CoversLevel;
                break;
            case "map":
                Mode = ResizeTriggersMode.CoversMap;
                break;
            case "infinite": // *stretches fabric*
                Mode = ResizeTriggersMode.CoversInfinite;
                break;
            }
            // Node counts are checked before the switch below indexes into data.Nodes.
            if (Mode == ResizeTriggersMode.CoversAreaRect && data.Nodes.Length != 2)
                throw new IndexOutOfRangeException($"Bitsbolts/ResizeTriggers must have exactly 2 nodes when mode is covers area");
            if (Mode == ResizeTriggersMode.CoversAreaPolygon && data.Nodes.Length < 3)
                throw new IndexOutOfRangeException($"Bitsbolts/ResizeTriggers must have at least 3 nodes when mode is covers polygon");
            
            switch (Mode) {
            case ResizeTriggersMode.CoversAreaRect:
                // Nodes are room-relative, so the level offset is added to put the shape in world
                // space, matching Position.
                resizeTarget = Util.HitboxFromCorners(data.Nodes[0], data.Nodes[1]);
                resizeTarget.Position += offset;
                break;
            case ResizeTriggersMode.CoversAreaPolygon:
                // The polygon is given a copy of the node array, not EntityData's own array.
                resizeTarget = new Polygon((Vector2[]) data.Nodes.Clone());
                resizeTarget.Position += offset;
                break;
            }

            Add(new Components.AwakePriority(-10));
        }

        public override void Awake(Scene scene) {
            // Made collidable for the CollideCheck calls below, and made non-collidable again
            // before removal.
            Collidable = true;

            Level level = scene as Level;
            switch (Mode) {
            case ResizeTriggersMode.CoversThis:
                // Copies this trigger's own width and height at its world position, so resized
                // triggers take exactly this trigger's area.
                resizeTarget = new Hitbox(Collider.Width, Collider.Height, Position.X, Position.Y);
                break;
            case ResizeTriggersMode.CoversAreaRect:
                // Prepared in constructor
                break;
            case ResizeTriggersMode.CoversAreaPolygon:
                // Prepared in constructor
                break;
            case ResizeTriggersMode.CoversLevel:
                resizeTarget = new Hitbox(level.Session.LevelData.Bounds.Width,
                    level.Session.LevelData.Bounds.Height, level.Session.LevelData.Bounds.X,
                    level.Session.LevelData.Bounds.Y);
                break;
            case ResizeTriggersMode.CoversMap:
                resizeTarget = new Hitbox(level.Session.MapData.Bounds.Width,
                    level.Session.MapData.Bounds.Height, level.Session.MapData.Bounds.X,
                    level.Session.MapData.Bounds.Y);
                break;
            case ResizeTriggersMode.CoversInfinite:
                // Spans -1e38 to +1e38 on both axes, which is still within float range.
                resizeTarget = new Hitbox(2e+38f, 2e+38f,
                    -1e+38f, -1e+38f);
                break;
            }

            // The box grows 24 above and 12 below, for example level bounds Y=0, height 184 become
            // Y=-24, height 220.
            if (Mode == ResizeTriggersMode.CoversLevel
                    || Mode == ResizeTriggersMode.CoversMap) {
                resizeTarget.Position.Y -= 24;
                resizeTarget.Height += 36;
            }

            foreach (Entity triggerEntity in scene.Tracker.GetEntities<Trigger>()) {
                if (triggerEntity is ResizeTriggers) continue;
                Trigger trigger = (Trigger) triggerEntity;
                DynamicData triggerData = DynamicData.For(trigger);
                // The trigger's own Collidable is saved and forced on so disabled triggers still
                // count as overlapping; it is restored afterwards.
                bool triggerCollidable = trigger.Collidable;
                trigger.Collidable = true;
                // Only allow a trigger to be redefined once
                // (the trigger itself moves, so something that previously intersects no
                // longer intersects)
                if (!(triggerData.Get<bool?>("_bitsbolts_resizedtrigger") ?? false)
                        && CollideCheck(trigger)) {
                    triggerData.Set("_bitsbolts_resizedtrigger", true);
                    // Each trigger gets its own clone. Its world position moves to the collider's
                    // position and the collider offset is zeroed, so the area stays where
                    // resizeTarget put it.
                    Collider collider = resizeTarget.Clone();
                    trigger.Position = collider.Position;
                    collider.Position = new Vector2(0, 0);
                    trigger.Collider = collider;
                }
                trigger.Collidable = triggerCollidable;
            }

            Collidable = false;
            // One-shot: the trigger leaves the scene as soon as the resizing pass ends.
            RemoveSelf();
        }
    }
}
