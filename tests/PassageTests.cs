/*
 * Tests passages, which load a neighbouring room's entities and widen the level bounds to cover
 * it. Also tests the optional controller that does the same for rooms in view. A strawberry placed
 * only in room b is the sign that b is loaded. The last test covers the room-list parser's globs,
 * exclusions and empty entries.
 */
using Bitsbolts.Entities;
using Celeste;
using Example;
using Microsoft.Xna.Framework;
using Xunit;

namespace Bitsbolts.Tests {
    public class PassageTests {
        /// <summary>
        /// Puts strawberry 5 into room b by text replacement. string.Replace leaves the text
        /// unchanged when TwoRooms' line for b doesn't match exactly, so the map would then have no
        /// berry.
        /// </summary>
        private static string Map(string triggersOfA, string settings = "{PassagesController: false}") =>
            TestMap.TwoRooms(triggersOfA, settings).Replace("  - {name: b, bounds: [320, 0, 320, 184], spawns: [[16, 160]], entities: [], triggers: []}",
                "  - {name: b, bounds: [320, 0, 320, 184], spawns: [[16, 160]], entities: [{name: strawberry, id: 5, pos: [200, 100]}], triggers: []}");

        private static bool BerryLoaded(Host host) => host.Level.Entities.OfType<Strawberry>().Any();

        [Fact]
        public void APassageOpensTheRoomBesideCrossesIntoItAndClosesItOnLeaving() {
            // Trigger 1 spans x 240 to 320, next to b, and sets playerTransition; trigger 2 at the
            // left edge is given an empty room list.
            Host host = TestMap.Start(Map("{name: Bitsbolts/Passage, id: 1, pos: [240, 100], size: [80, 84], attrs: {rooms: b, playerTransition: true}}, " +
                "{name: Bitsbolts/Passage, id: 2, pos: [0, 100], size: [40, 84], attrs: {rooms: ''}}"));
            host.Player.Speed = new Vector2(100, 0);
            // At 100 px/s, 140 frames carry the player from x 16 to about 249, inside trigger 1,
            // so b loads while the player stays in room a.
            host.RunFrames(140);
            Assert.True(BerryLoaded(host));
            Assert.Single(host.Level.Tracker.GetEntities<Player>());
            Assert.Equal((new Rectangle(0, 0, 640, 184), "a"), (host.Level.Bounds, host.Level.Session.Level));

            host.Player.Speed = new Vector2(-100, 0);
            // Sixty frames back at -100 px/s leave the player near x 149, outside trigger 1, and b
            // closes again.
            host.RunFrames(60);
            Assert.False(BerryLoaded(host));
            Assert.Equal(new Rectangle(0, 0, 320, 184), host.Level.Bounds);

            host.Player.Speed = new Vector2(100, 0);
            host.RunFrames(110);
            // 110 more frames reach about x 332, past b's edge at 320; the respawn is b's spawn,
            // 320 + 16, and exactly one transition is counted.
            Assert.Equal(("b", new Vector2(336, 160), 1, false), (host.Level.Session.Level, host.Level.Session.RespawnPoint.Value, host.Player.Transitions, host.Level.Transitioning));
            Assert.True(BerryLoaded(host));
            Assert.True(TestMap.NoErrorLogged);
        }

        [Fact]
        public void TheSettingAddsAControllerThatOpensRoomsInViewAndSwitchingItOffClosesThem() {
            // The setting is static, so finally switches it off again for later tests.
            try {
                Host host = TestMap.Start(Map("", "{PassagesController: true}"));
                host.RunFrames(1);
                Assert.Single(host.Level.Tracker.GetEntities<PassageController>());
                Assert.True(BerryLoaded(host));
                Assert.Equal(new Rectangle(0, 0, 640, 184), host.Level.Bounds);

                host.Player.Speed = new Vector2(100, 0);
                host.RunFrames(200);
                Assert.Equal(("b", false), (host.Level.Session.Level, host.Level.Transitioning));

                MainModule.Settings.PassagesController = false;
                host.RunFrames(2);
                Assert.Empty(host.Level.Tracker.GetEntities<PassageController>());
                // With the controller gone only the current room b stays open, so the bounds
                // shrink to b's rectangle at x 320.
                Assert.Equal(new Rectangle(320, 0, 320, 184), host.Level.Bounds);

                MainModule.Settings.PassagesController = true;
                host.RunFrames(3);
                Assert.Single(host.Level.Tracker.GetEntities<PassageController>());
                Assert.Equal(new Rectangle(0, 0, 640, 184), host.Level.Bounds);

                // A death unloads the old controller with the room; the new one opens the rooms in view again.
                host.Step("die", true);
                host.RunFrames(1);
                Assert.Single(host.Level.Tracker.GetEntities<PassageController>());
                Assert.Equal(new Rectangle(0, 0, 640, 184), host.Level.Bounds);
            } finally {
                MainModule.Settings.PassagesController = false;
            }
        }

        [Fact]
        public void RoomListsTakeGlobsAndExclusionsAndAnEmptyListSelectsNothing() {
            MapData map = TestMap.Start(TestMap.TwoRooms("")).Level.Session.MapData;
            map.Levels.Add(new LevelData { Name = "b2" });
            // Keys are sorted before joining, so the order ParseLevelsList returns them in doesn't
            // matter.
            string Rooms(string list) => string.Join(",", Parsing.ParseLevelsList(list, map).Keys.OrderBy(name => name));

            Assert.Equal("b,b2", Rooms("b*"));
            // '*' takes every room and '!b*' then drops b and b2. A lone exclusion such as '!a'
            // selects nothing rather than everything but a. Empty entries in ',a,,' are skipped.
            Assert.Equal("a", Rooms("*,!b*"));
            Assert.Equal("a", Rooms(",a,,"));
            Assert.Equal("", Rooms("!a"));
            Assert.Equal("", Rooms(""));
        }
    }
}
