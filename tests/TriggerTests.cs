/*
 * Tests single triggers by running frames or scripts and reading the printed step lines. Each line
 * begins with '#' and holds fields such as pos, speed, bounds, hop and ms. Covered are
 * AdjustSpeed's per-frame step and limits, BlockLedgeHop, both level-bounds triggers, and Laggy's
 * stalls. The last test checks the flags condition that turns a trigger on and off.
 */
using Bitsbolts.Components;
using Bitsbolts.Triggers;
using Celeste;
using Example;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Bitsbolts.Tests {
    public class TriggerTests {
        private static List<string> Steps(Host host) {
            host.RunScript();
            return TestMap.Output.Where(line => line.StartsWith("#")).ToList();
        }

        /// <summary>
        /// Parses the digits after the last 'ms=', so this only works while ms is the line's final
        /// field.
        /// </summary>
        private static long Ms(string step) => long.Parse(step.Substring(step.LastIndexOf("ms=") + 3));

        [Fact]
        public void AdjustSpeedMovesTheSpeedTowardItsTargetEachFrame() {
            Host host = TestMap.Start(TestMap.TwoRooms("{name: Bitsbolts/AdjustSpeed, id: 2, pos: [0, 100], size: [320, 84], attrs: {speed: 200}}") + @"
script:
  - {speed: [100, 0], frames: 1}
  - frames: 1
  - frames: 20
");
            List<string> steps = Steps(host);
            // Speed climbs by 10 a frame toward 200: 100 becomes 110, then 120. Twenty more frames
            // would give 320, but the speed stops at the target 200.
            Assert.Contains(" speed=(110,0) ", steps[0]);
            Assert.Contains(" speed=(120,0) ", steps[1]);
            Assert.Contains(" speed=(200,0) ", steps[2]);
        }

        [Theory]
        [InlineData("{speed: 200, maxSpeed: 150}", 160, 0, 160, 0)]
        [InlineData("{speed: 200, speedup: false}", 100, 0, 100, 0)]
        [InlineData("{speed: 50, minSpeed: 20}", 100, 0, 90, 0)]
        [InlineData("{speed: 200, yAxis: false}", -100, 50, -110, 50)]
        [InlineData("{speed: 200}", 0, 0, 10, 0)]
        public void AdjustSpeedKeepsToItsRangeDirectionsAndAxes(string attrs, float x, float y, float expectedX, float expectedY) {
            // By row: 160 with maxSpeed 150 is left alone; with speedup off, 100 isn't raised;
            // toward 50 it slows 100 to 90. With yAxis off only x changes, keeping its sign; from
            // rest it starts at 10 along x.
            Host host = TestMap.Start(TestMap.TwoRooms($"{{name: Bitsbolts/AdjustSpeed, id: 2, pos: [0, 0], size: [320, 184], attrs: {attrs}}}"));
            host.Player.Speed = new Vector2(x, y);
            host.RunFrames(1);
            Assert.Equal(expectedX, host.Player.Speed.X, 3);
            Assert.Equal(expectedY, host.Player.Speed.Y, 3);
        }

        [Fact]
        public void BlockLedgeHopBlocksTheHopOnlyInside() {
            Host host = TestMap.Start(TestMap.TwoRooms("{name: Bitsbolts/BlockLedgeHop, id: 2, pos: [30, 100], size: [30, 84], attrs: {}}") + @"
script:
  - {speed: [60, 0], frames: 1}
  - frames: 20
  - frames: 40
");
            List<string> steps = Steps(host);
            Assert.Contains(" hop=False ", steps[0]);
            // After 21 frames at 60 px/s the player is at x 37, inside the trigger at 30 to 60,
            // and hop reads True; at x 77 it reads False again.
            Assert.Contains(" pos=(37,160) ", steps[1]);
            Assert.Contains(" hop=True ", steps[1]);
            Assert.Contains(" hop=False ", steps[2]);
        }

        [Fact]
        public void ChangeLevelBoundsGivesItsNodesRectangleWhileTouched() {
            Host host = TestMap.Start(TestMap.TwoRooms("{name: Bitsbolts/ChangeLevelBounds, id: 2, pos: [40, 100], size: [30, 84], nodes: [[-8, -16], [400, 184]], attrs: {}}") + @"
script:
  - {speed: [120, 0], frames: 15}
  - frames: 15
");
            List<string> steps = Steps(host);
            // At x 46, inside the trigger at 40 to 70, the bounds are the nodes' rectangle: 400 +
            // 8 wide and 184 + 16 tall. At 76 the player has left and room a's bounds return.
            Assert.Contains(" pos=(46,160) speed=(120,0) bounds=(-8,-16,408,200) ", steps[0]);
            Assert.Contains(" pos=(76,160) speed=(120,0) bounds=(0,0,320,184) ", steps[1]);
        }

        [Fact]
        public void UnlockLevelBoundsLetsThePlayerPastTheEdgeUntilItLeaves() {
            Host host = TestMap.Start(TestMap.TwoRooms("{name: Bitsbolts/UnlockLevelBounds, id: 2, pos: [280, 100], size: [60, 84], attrs: {}}"));
            // At 600 px/s, 31 frames move the player 310 px from x 16 to 326, past room a's edge
            // at 320, while still counted in room a.
            host.Player.Speed = new Vector2(600, 0);
            host.RunFrames(31);
            Assert.Equal(new Vector2(326, 160), host.Player.Position);
            Assert.Equal("a", host.Level.Session.Level);
            Assert.False(host.Player.EnforceLevelBounds);
            Assert.True(host.Player.ClimbBoundsCheck(1));

            // Two more frames take the player to about 346, beyond the trigger's x 280 to 340, so
            // the room changes to b and bounds lock again.
            host.RunFrames(2);
            Assert.Equal("b", host.Level.Session.Level);
            Assert.True(host.Player.EnforceLevelBounds);
        }

        [Fact]
        public void RemovingUnlockLevelBoundsLocksAgainOnlyWhenNoneHoldsThePlayer() {
            Host host = TestMap.Start(TestMap.TwoRooms(
                "{name: Bitsbolts/UnlockLevelBounds, id: 2, pos: [0, 100], size: [60, 84], attrs: {}}, {name: Bitsbolts/UnlockLevelBounds, id: 3, pos: [0, 100], size: [60, 84], attrs: {}}"));
            host.RunFrames(1);
            List<Entity> triggers = host.Level.Tracker.GetEntities<UnlockLevelBounds>().ToList();
            Assert.False(host.Player.EnforceLevelBounds);

            // Removing one trigger leaves the other still holding the player, so the bounds stay
            // unlocked until the second is removed too.
            host.Level.Remove(triggers[0]);
            Assert.False(host.Player.EnforceLevelBounds);
            host.Level.Remove(triggers[1]);
            Assert.True(host.Player.EnforceLevelBounds);
        }

        [Fact]
        public void LaggyStallsInsideAtMostOncePerFrame() {
            // Zero deviations make every period 0.05 s and every stall 0.03 s.
            const string laggy = "{name: Bitsbolts/Laggy, id: ID, pos: [40, 100], size: [40, 84], attrs: {periodMean: 0.05, periodStdev: 0, durationMean: 0.03, durationStdev: 0}}";
            Host host = TestMap.Start(TestMap.TwoRooms(laggy.Replace("ID", "2") + ", " + laggy.Replace("ID", "3")) + @"
script:
  - {speed: [1500, 0], frames: 1}
");
            // These six frames, about 0.1 s, run before the script, so each Laggy's LastLag passes
            // 0.09, beyond the 0.05 period.
            host.Step("frames", "6");
            List<Laggy> laggies = host.Level.Tracker.GetEntities<Laggy>().Cast<Laggy>().ToList();
            Assert.All(laggies, l => Assert.True(l.LastLag > 0.09f));

            List<string> steps = Steps(host);
            // One frame at 1500 px/s moves 25 px, from 16 to 41, into both triggers. The frame
            // takes at least the 30 ms stall, yet only one Laggy reports a negative LastLag.
            Assert.Contains(" pos=(41,160) ", steps[0]);
            Assert.True(Ms(steps[0]) >= 30, steps[0]);
            Assert.Single(laggies, l => l.LastLag < 0);
        }

        [Fact]
        public void FlagsConditionsFireOnChangesOnlyAndLeaveTheTriggerWhenTheyFail() {
            Host host = TestMap.Start(TestMap.TwoRooms("{name: Bitsbolts/UnlockLevelBounds, id: 2, pos: [0, 100], size: [60, 84], attrs: {flags: 'a,!b'}}"));
            Level level = host.Level;
            List<bool> all = new List<bool>(), any = new List<bool>();
            List<string> changes = new List<string>();
            Entity watcher = new Entity();
            watcher.Add(new FlagstrListener(Parsing.ParseFlagstrs("a,!b"), false) { OnAll = all.Add, OnAny = any.Add, OnChange = (flag, to) => changes.Add(flag + to) });
            level.Add(watcher);
            host.RunFrames(1);
            // With flag a unset, the condition 'a,!b' fails, so the trigger doesn't act and the
            // bounds stay enforced.
            Assert.True(host.Player.EnforceLevelBounds);

            level.Session.SetFlag("a", true);
            level.Session.SetFlag("a", true);
            host.RunFrames(1);
            Assert.False(host.Player.EnforceLevelBounds);

            level.Session.SetFlag("b", true);
            // Setting b fails the condition at once, before any frame runs, and the trigger lets
            // go of the player.
            Assert.True(host.Player.EnforceLevelBounds);
            host.RunFrames(1);
            Assert.True(host.Player.EnforceLevelBounds);

            level.Session.SetFlag("b", false);
            host.RunFrames(1);
            Assert.False(host.Player.EnforceLevelBounds);
            // OnAll reports the condition holding, failing and holding again. Setting a a second
            // time to the same value produced no extra change.
            Assert.Equal(new[] { true, false, true }, all);
            Assert.Empty(any);
            Assert.Equal(new[] { "aTrue", "bTrue", "bFalse" }, changes);
        }
    }
}
