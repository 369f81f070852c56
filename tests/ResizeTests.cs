/*
 * Tests ResizeTriggers, which reshapes the AdjustSpeed triggers it overlaps and then removes
 * itself. The new shape is a rectangle, a polygon or the whole room. The file also checks the
 * Polygon collider against every collider kind. Its last part checks the order AwakePriority gives
 * to EntityAwake calls.
 */
using Bitsbolts.Components;
using Bitsbolts.Triggers;
using Celeste;
using Example;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Bitsbolts.Tests {
    public class ResizeTests {
        /// <summary>
        /// An interpolated verbatim string, so YAML braces are doubled; the spawn (190, 40) is used
        /// below as a point in the polygon's box.
        /// </summary>
        private static string Room(string triggers) => $@"
settings: {{PassagesController: false}}
rooms:
  - {{name: a, bounds: [0, 0, 320, 184], spawns: [[190, 40]], entities: [], triggers: [{triggers}]}}
  - {{name: b, bounds: [320, 0, 320, 184], spawns: [[16, 160]], entities: [], triggers: []}}
";
        /// <summary>
        /// Trigger 2 overlaps only the rectangle resizer at (16, 16), and trigger 4 only the
        /// polygon resizer at (146, 76), so each shows one mode.
        /// </summary>
        private const string Speed = "{name: Bitsbolts/AdjustSpeed, id: 2, pos: [20, 20], size: [8, 8], attrs: {speed: 300}}, {name: Bitsbolts/AdjustSpeed, id: 4, pos: [150, 80], size: [8, 8], attrs: {speed: 300}}";
        /// <summary>
        /// The nodes span x 100 to 200 and y 20 to 180, giving the 100 by 160 box seen in the
        /// collider description.
        /// </summary>
        private const string PolygonResize = "{name: Bitsbolts/ResizeTriggers, id: 5, pos: [146, 76], size: [16, 16], nodes: [[100, 20], [200, 100], [100, 180]], attrs: {mode: area_polygon}}";

        [Fact]
        public void RectAndPolygonModesResizeTheTriggersTheyOverlap() {
            Host host = TestMap.Start(Room(Speed + ", {name: Bitsbolts/ResizeTriggers, id: 3, pos: [16, 16], size: [16, 16], nodes: [[10, 10], [60, 50]], attrs: {mode: area}}, " + PolygonResize));
            host.RunFrames(1);
            Assert.Empty(host.Level.Entities.OfType<ResizeTriggers>());
            AdjustSpeed[] speeds = host.Level.Entities.OfType<AdjustSpeed>().ToArray();
            // Nodes (10, 10) and (60, 50) give a hitbox placed at (10, 10), 50 wide and 40 tall.
            Assert.Equal("AdjustSpeed pos=(10,10) collider=Hitbox(0,0,50,40) collidable=True tags=[]", Host.Describe(speeds[0]));
            // The polygon trigger sits at the origin, with world coordinates held in its collider.
            Assert.Equal("AdjustSpeed pos=(0,0) collider=Polygon(100,20,100,160) collidable=True tags=[]", Host.Describe(speeds[1]));

            // (190, 40) is inside the polygon's bounding box but outside the polygon.
            host.Player.Speed = new Vector2(1, 0);
            host.RunFrames(5);
            // Speed stays 1 after five frames, so the player in the box but outside the outline
            // never triggered it.
            Assert.Equal(new Vector2(1, 0), host.Player.Speed);
            host.Player.Position = new Vector2(150, 100);
            host.RunFrames(1);
            // At (150, 100), inside the triangle, the trigger adds 10 a frame toward 300, so speed
            // 1 becomes 11.
            Assert.Equal(11f, host.Player.Speed.X, 0.01f);
            Assert.True(TestMap.NoErrorLogged);
        }

        [Fact]
        public void LevelModeReachesPastTheRoomAndNodeCountsAreChecked() {
            Host host = TestMap.Start(Room(Speed + ", {name: Bitsbolts/ResizeTriggers, id: 3, pos: [0, 0], size: [320, 184], attrs: {}}"));
            // Room a is 320 by 184 at the origin, yet each trigger gets y -24 and height 220. It
            // reaches 24 px above the room and 12 below.
            Assert.All(host.Level.Entities.OfType<AdjustSpeed>(), t => Assert.Equal("AdjustSpeed pos=(0,-24) collider=Hitbox(0,0,320,220) collidable=True tags=[]", Host.Describe(t)));

            // Removing the third node leaves the polygon two nodes, and switching to area mode
            // gives a rectangle three. Both counts are rejected while the map loads.
            Assert.Contains("at least 3 nodes", Assert.Throws<IndexOutOfRangeException>(() => TestMap.Start(Room(PolygonResize.Replace(", [100, 180]", "")))).Message);
            Assert.Contains("exactly 2 nodes", Assert.Throws<IndexOutOfRangeException>(() => TestMap.Start(Room(PolygonResize.Replace("area_polygon", "area")))).Message);
        }

        /// <summary>
        /// Adds its name to the shared list when its entity awakes; base(false, false) makes the
        /// component neither active nor visible.
        /// </summary>
        private class AwakeRecorder : Component {
            private readonly List<string> order;
            private readonly string name;
            public AwakeRecorder(List<string> order, string name) : base(false, false) {
                this.order = order;
                this.name = name;
            }
            public override void EntityAwake() => order.Add(name);
        }

        [Fact]
        public void EntitiesAwakeInAscendingPriority() {
            Host host = TestMap.Start(Room(""));
            List<string> order = new List<string>();
            Entity Make(string name, int? priority) {
                // Only the vitmod entry uses vitmod.TriggerTrigger, which the expected order
                // places first though it has no AwakePriority.
                Entity entity = name == "vitmod" ? new vitmod.TriggerTrigger(new EntityData(), Vector2.Zero) : new Entity();
                if (priority != null) entity.Add(new AwakePriority(priority.Value));
                entity.Add(new AwakeRecorder(order, name));
                return entity;
            }
            foreach ((string name, int? priority) in new (string, int?)[] { ("plain1", null), ("late", 5), ("vitmod", null), ("early1", -10), ("zero", 0), ("early2", -10), ("plain2", null) })
                host.Level.Add(Make(name, priority));
            host.RunFrames(1);
            // Priorities ascend. Entities with equal priority or none keep their add order, and a
            // missing priority sorts like 0, between plain1 and plain2. The vitmod entity comes
            // before all.
            Assert.Equal(new[] { "vitmod", "early1", "early2", "plain1", "zero", "plain2", "late" }, order);
        }

        [Fact]
        public void PolygonCollidesWithEveryColliderKindOnlyInsideItsOutline() {
            TestMap.Start(Room(""));
            // A right triangle in the upper left of its 20x20 bounding box at (100, 100).
            Polygon triangle = new Polygon(new[] { new Vector2(0, 0), new Vector2(20, 0), new Vector2(0, 20) }) { Position = new Vector2(100, 100) };
            (Collider inside, Collider corner)[] pairs = {
                (new Hitbox(4, 4, 102, 102), new Hitbox(4, 4, 115, 115)),
                (new Circle(2, 105, 105), new Circle(2, 118, 118)),
                // Same place in the world, held at another position.
                (new Polygon(new[] { new Vector2(-98, 2), new Vector2(-94, 2), new Vector2(-98, 6) }) { Position = new Vector2(200, 100) },
                 new Polygon(new[] { new Vector2(-85, 19), new Vector2(-81, 19), new Vector2(-81, 15) }) { Position = new Vector2(200, 100) }),
                (new ColliderList(new Hitbox(2, 2, 140, 140), new Circle(2, 105, 105)), new ColliderList(new Hitbox(2, 2, 140, 140), new Circle(2, 118, 118))),
            };
            // Each pair holds one collider inside the triangle and one inside its 20x20 box but
            // past the diagonal x + y = 20. The ColliderList hitbox at 140 lies outside either
            // way. Both call directions are checked.
            foreach ((Collider inside, Collider corner) in pairs) {
                Assert.True(triangle.Collide((Collider) inside), inside.GetType().Name);
                Assert.True(inside.Collide((Collider) triangle), inside.GetType().Name);
                Assert.False(triangle.Collide((Collider) corner), corner.GetType().Name);
                Assert.False(corner.Collide((Collider) triangle), corner.GetType().Name);
            }
        }
    }
}
