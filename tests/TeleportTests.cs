/*
 * Tests SeamlessTeleport, which shifts things by the node's offset without changing rooms. The
 * player, followers, other leaders' past points and looping backdrops all move. It also tests
 * WorldPortalDual, which builds two such teleports linked both ways. The last test checks that
 * only transition triggers act during a room transition.
 */
using Bitsbolts.Triggers;
using Celeste;
using Celeste.Mod;
using Example;
using Microsoft.Xna.Framework;
using Xunit;

namespace Bitsbolts.Tests {
    public class TeleportTests {
        private class OtherLeader : Leader {
            public OtherLeader() : base(Vector2.Zero) { }
        }

        [Fact]
        public void SeamlessTeleportMovesPlayerFollowersAndLoopingBackdropsUntilTheNextFullLoad() {
            Host host = TestMap.Start(@"
settings: {PassagesController: false}
rooms:
  - name: a
    bounds: [0, 0, 320, 184]
    spawns: [[16, 160]]
    entities: [{name: Bitsbolts/GrablessBerry, id: 5, pos: [40, 155], size: [0, 0], nodes: [], attrs: {}}]
    triggers: [{name: Bitsbolts/SeamlessTeleport, id: 1, pos: [100, 100], size: [16, 84], nodes: [[200, 100]], attrs: {}}]
");
            // The looping backdrop scrolls at 0.5 in x, so a 100 px teleport moves it by 50; the
            // still one neither loops nor moves.
            Backdrop looping = new Backdrop { Scroll = new Vector2(0.5f, 1) }, still = new Backdrop { LoopX = false, LoopY = false };
            host.Level.Background.Backdrops.AddRange(new[] { looping, still });
            // A leader of a subclass from another assembly is found through the tracker too.
            OtherLeader other = new OtherLeader();
            host.Level.Add(new Monocle.Entity { other });
            other.PastPoints.Add(Vector2.Zero);
            host.Player.Speed = new Vector2(60, 0);
            // At 60 px/s, 81 frames take x from 16 to 97, where the player meets the trigger at
            // 100. The node is 100 px right of it, giving 197.
            host.RunFrames(81);
            Assert.Equal(197, host.Player.X, 0.01);
            Assert.Equal(100, host.Player.Hair.Nodes[0].X);
            // The other leader's past point at zero moved by the same (100, 0) offset.
            Assert.Equal(new Vector2(100, 0), other.PastPoints.Last());
            host.RunFrames(1);
            Assert.Equal(192, host.Player.Leader.Followers.Single().Entity.X, 0.01);
            Assert.Equal(new Vector2(50, 0), looping.Position);
            Assert.Equal(Vector2.Zero, still.Position);

            // A death keeps the backdrop's offset; only StartLevel, a full load, sets it back to
            // zero.
            host.Step("die", true);
            Assert.Equal(new Vector2(50, 0), looping.Position);
            Everest.StartLevel(host.Level.Session);
            Assert.Equal(Vector2.Zero, looping.Position);
            Assert.True(TestMap.NoErrorLogged);
        }

        [Theory]
        [InlineData("x", 1, 0)]
        [InlineData("y", 0, 1)]
        public void WorldPortalDualLinksItsTwoHalvesBothWays(string mode, int dx, int dy) {
            // In mode x the spawn is (76, 120) and the second half sits 300 px right at (400,
            // 100). In mode y the spawn is (116, 80) and the second half is 300 px down.
            Vector2 dir = new Vector2(dx, dy), spawn = new Vector2(116, 120) - 40 * dir, node = new Vector2(100, 100) + 300 * dir;
            Host host = TestMap.Start($@"
settings: {{PassagesController: false}}
rooms:
  - name: a
    bounds: [0, 0, 640, 640]
    spawns: [[{spawn.X}, {spawn.Y}]]
    entities: [{{name: Bitsbolts/WorldPortalDual, id: 1, pos: [100, 100], size: [32, 32], nodes: [[{node.X}, {node.Y}]], attrs: {{mode: {mode}}}}}]
    triggers: []
");
            // One WorldPortalDual creates two SeamlessTeleport triggers, one per half.
            Assert.Equal(2, host.Level.Tracker.GetEntities<Trigger>().OfType<SeamlessTeleport>().Count());
            host.Player.Speed = 60 * dir;
            List<Vector2> jumps = new List<Vector2>();
            for (int i = 0; i < 80; i++) {
                Vector2 before = host.Player.Position;
                host.RunFrames(1);
                // Walking at 60 px/s moves one pixel a frame, so any jump over 100 px is a
                // teleport, and subtracting dir leaves only the teleport's offset.
                if ((host.Player.Position - before).Length() > 100) jumps.Add(Vector2.Round(host.Player.Position - before - dir));
            }
            // One jump out along dir and one back. After 80 frames the player is exactly where
            // walking alone would leave it, spawn + 80 * dir.
            Assert.Equal(new[] { 300 * dir, -300 * dir }, jumps);
            Assert.True((host.Player.Position - (spawn + 80 * dir)).Length() < 0.1f);
        }

        [Fact]
        public void OnlyTransitionTriggersFireDuringARoomTransition() {
            // Both of b's triggers lie 8 px left of b's edge at x 320. The player starts at 290
            // and reaches them only while crossing.
            Host host = TestMap.Start(@"
settings: {PassagesController: false}
rooms:
  - {name: a, bounds: [0, 0, 320, 184], spawns: [[290, 160]], entities: [], triggers: []}
  - name: b
    bounds: [320, 0, 320, 184]
    spawns: [[16, 160]]
    entities: []
    triggers:
      - {name: Bitsbolts/ChangeTimer, id: 1, pos: [-8, 0], size: [8, 184], nodes: [], attrs: {hide: true}}
      - {name: Bitsbolts/AdjustSpeed, id: 2, pos: [-8, 0], size: [8, 184], nodes: [], attrs: {speed: 10, acceleration: 100000}}
");
            host.Player.Speed = new Vector2(60, 0);
            host.RunFrames(28);
            // Twenty-eight frames at 60 px/s bring the player to about x 318, mid-transition into
            // b.
            Assert.True(host.Level.Transitioning);
            Assert.True(host.Level.TimerHidden);
            host.RunFrames(10);
            Assert.False(host.Level.Transitioning);
            Assert.False(host.Level.Tracker.GetEntities<Trigger>().OfType<ChangeTimer>().Single().Triggered);
            // AdjustSpeed, not a transition trigger, never acted, so speed stays 60; ChangeTimer
            // ended up not marked as triggered.
            Assert.Equal(new Vector2(60, 0), host.Player.Speed);
        }
    }
}
