/*
 * Tests ChangeRespawnCrossRoom, which records a respawn in another room so that a later death
 * respawns there. It also covers what clears that record and what rejects a node when the map
 * loads.
 */
using Bitsbolts.Triggers;
using Celeste;
using Example;
using Microsoft.Xna.Framework;
using Xunit;

namespace Bitsbolts.Tests {
    public class RespawnTests {
        /// <summary>
        /// The node (400, 150) lies in room b, x 320 to 640, whose nearest spawn is (336, 160).
        /// </summary>
        private const string CrossRoom = "{name: Bitsbolts/ChangeRespawnCrossRoom, id: 1, pos: [40, 100], size: [32, 84], nodes: [[400, 150]], attrs: {}}";

        [Fact]
        public void DyingAfterTheTriggerRespawnsAtTheNearestSpawnOfTheNodesRoom() {
            Host host = TestMap.Start(TestMap.TwoRooms(CrossRoom + ", {name: strawberry, id: 5, pos: [30, 155]}"));
            host.Player.Speed = new Vector2(100, 0);
            // Thirty frames at 100 px/s take the player from x 16 to 66, through the trigger at x
            // 40 to 72.
            host.RunFrames(30);
            host.Player.Speed = Vector2.Zero;
            host.Step("die", true);

            Assert.Equal("b", host.Level.Session.Level);
            Assert.Equal(new Vector2(336, 160), host.Player.Position);
            // The berry collected in room a follows the player across the respawn into b.
            Assert.IsType<Strawberry>(host.Player.Leader.Followers.Single().Entity);
            // After the death has used the recorded room, it is cleared.
            Assert.Null(MainModule.Session.RespawnPointLevel);
            Assert.True(TestMap.NoErrorLogged);
        }

        [Fact]
        public void AVanillaTriggerAGiveUpOrAReloadClearsTheRecordedRoom() {
            Host host = TestMap.Start(TestMap.TwoRooms(CrossRoom + ", {name: changeRespawnTrigger, id: 2, pos: [100, 100], size: [32, 84], nodes: [[20, 160]]}"));
            host.Player.Speed = new Vector2(100, 0);
            // Sixty frames reach x 116, past the cross-room trigger and into the vanilla one at x
            // 100, which clears the record, so the death respawns at its node in a.
            host.RunFrames(60);
            Assert.Null(MainModule.Session.RespawnPointLevel);
            host.Player.Speed = Vector2.Zero;
            host.Step("die", true);
            Assert.Equal(("a", new Vector2(20, 160)), (host.Level.Session.Level, host.Player.Position));

            host = TestMap.Start(TestMap.TwoRooms(CrossRoom));
            host.Player.Speed = new Vector2(100, 0);
            host.RunFrames(30);
            host.Step("saveAndReload", true);
            // The reload still lands at b's spawn, and the recorded room is cleared afterwards.
            Assert.Equal(("b", new Vector2(336, 160)), (host.Level.Session.Level, host.Player.Position));
            Assert.Null(MainModule.Session.RespawnPointLevel);

            host = TestMap.Start(TestMap.TwoRooms(CrossRoom));
            host.Player.Speed = new Vector2(100, 0);
            host.RunFrames(30);
            Assert.Equal("b", MainModule.Session.RespawnPointLevel);
            host.Step("exit", "GiveUp");
            Assert.Null(MainModule.Session.RespawnPointLevel);
        }

        [Fact]
        public void ExactKeepsTheNodeAndANodeOutsideEveryRoomThrows() {
            Host host = TestMap.Start(TestMap.TwoRooms(CrossRoom.Replace("attrs: {}", "attrs: {exact: true}")));
            // With exact set, the target is the node itself instead of the nearest spawn.
            Assert.Equal(new Vector2(400, 150), host.Level.Tracker.GetEntities<Trigger>().OfType<ChangeRespawnCrossRoom>().Single().Target);

            // x 1400 lies beyond both rooms, so loading the map throws.
            Exception e = Assert.Throws<Exception>(() => TestMap.Start(TestMap.TwoRooms(CrossRoom.Replace("400, 150", "1400, 150"))));
            Assert.Contains("out of bounds of all rooms", e.Message);
        }
    }
}
