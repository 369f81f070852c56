/*
 * Checks that the triggers of the global room _bb_global_1 are copied into other rooms as they
 * load, by reading the live AdjustSpeed entities through Speeds. Controller adds a
 * GlobalRoomLoaderController whose attributes limit when that loading happens.
 */
using Bitsbolts.Triggers;
using Example;
using Microsoft.Xna.Framework;
using Xunit;

namespace Bitsbolts.Tests {
    public class GlobalRoomTests {
        /// <summary>Rooms a and b, and a global room holding a level-wide AdjustSpeed and the given entities.</summary>
        private static string Map(string globalEntities, string entitiesOfA = "") => $@"
settings: {{PassagesController: false}}
rooms:
  - {{name: a, bounds: [0, 0, 320, 184], spawns: [[16, 100]], entities: [{entitiesOfA}], triggers: []}}
  - {{name: b, bounds: [320, 0, 320, 184], spawns: [[16, 100]], entities: [], triggers: []}}
  - name: _bb_global_1
    bounds: [0, 400, 320, 184]
    spawns: [[16, 100]]
    entities: [{globalEntities}]
    triggers:
      - {{name: Bitsbolts/AdjustSpeed, id: 2, pos: [100, 80], size: [8, 8], attrs: {{speed: 300}}}}
      - {{name: Bitsbolts/ResizeTriggers, id: 3, pos: [96, 76], size: [16, 16], attrs: {{mode: level}}}}
";
        private static string Controller(int id, string attrs) => $"{{name: Bitsbolts/GlobalRoomLoaderController, id: {id}, pos: [0, 0], attrs: {{{attrs}}}}}";

        private static string Speeds(Host host) => string.Join(" ", host.Level.Entities.OfType<AdjustSpeed>().Select(Host.Describe));

        /// <summary>
        /// Speed 400 for 90 frames carries the player past x 320. The asserts require the
        /// transition into b to have finished, not just begun.
        /// </summary>
        private static void WalkToB(Host host) {
            host.Player.Speed = new Vector2(400, 0);
            host.RunFrames(90);
            Assert.Equal("b", host.Level.Session.Level);
            Assert.False(host.Level.Transitioning);
        }

        [Fact]
        public void GlobalTriggersAreAddedToEveryRoomThatLoads() {
            Host host = TestMap.Start(Map(""));
            // The copy's x is room a's left edge (0), where b's copy later shows 320.
            Assert.Equal("AdjustSpeed pos=(0,-24) collider=Hitbox(0,0,320,220) collidable=True tags=[]", Speeds(host));
            host.Player.Speed = new Vector2(10, 0);
            host.RunFrames(1);
            Assert.Equal(new Vector2(20, 0), host.Player.Speed);

            // Without a controller, a transition does not load them.
            WalkToB(host);
            Assert.Equal("", Speeds(host));
            // A respawn reloads the level, which adds the global triggers to b even without a
            // controller.
            host.Step("die", true);
            host.RunFrames(1);
            Assert.Equal("AdjustSpeed pos=(320,-24) collider=Hitbox(0,0,320,220) collidable=True tags=[]", Speeds(host));
            Assert.True(TestMap.NoErrorLogged);
        }

        [Fact]
        public void ControllerFiltersByFlagsRoomsAndTransitionAndRefusesMisplacedOnes() {
            Host host = TestMap.Start(Map(Controller(9, "flags: g, rooms: 'b,c', duringTransition: true")));
            Assert.Equal("", Speeds(host));
            // The controller itself is never added to the level as an entity.
            Assert.DoesNotContain(host.Level.Entities, e => e.GetType().Name.Contains("Controller"));
            host.Level.Session.SetFlag("g", true);
            host.Step("die", true);
            host.RunFrames(1);
            // Flag g is set now, but room a still gets nothing, because rooms lists only b and c.
            Assert.Equal("", Speeds(host));
            WalkToB(host);
            // duringTransition lets the walk into b load them.
            Assert.Equal("AdjustSpeed pos=(320,-24) collider=Hitbox(0,0,320,220) collidable=True tags=[]", Speeds(host));
            host.Level.Session.SetFlag("g", false);

            // A controller in room a, or two controllers in the global room, makes TestMap.Start
            // throw.
            Assert.Contains("not placed in a global room", Assert.Throws<Exception>(() => TestMap.Start(Map("", Controller(9, "")))).Message);
            Assert.Contains("Duplicate global room controller", Assert.Throws<Exception>(() => TestMap.Start(Map(Controller(9, "") + ", " + Controller(10, "")))).Message);
        }
    }
}
