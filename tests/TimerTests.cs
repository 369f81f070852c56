/*
 * Walks the player at 60 px/s through four ChangeTimer triggers in turn. The printed step lines
 * must show the first trigger keeping the timer from starting, and the next three starting,
 * stopping and hiding it.
 */
using Example;
using Xunit;

namespace Bitsbolts.Tests {
    public class TimerTests {
        [Fact]
        public void ChangeTimerPreventsStartsStopsAndHidesTheTimer() {
            Host host = TestMap.Start(@"
settings: {PassagesController: false}
rooms:
  - name: a
    bounds: [0, 0, 320, 184]
    spawns: [[16, 160]]
    entities: []
    triggers:
      - {name: Bitsbolts/ChangeTimer, id: 1, pos: [0, 100], size: [24, 84], nodes: [], attrs: {preventStart: true}}
      - {name: Bitsbolts/ChangeTimer, id: 2, pos: [60, 100], size: [8, 84], nodes: [], attrs: {start: true}}
      - {name: Bitsbolts/ChangeTimer, id: 3, pos: [120, 100], size: [8, 84], nodes: [], attrs: {stop: true}}
      - {name: Bitsbolts/ChangeTimer, id: 4, pos: [180, 100], size: [8, 84], nodes: [], attrs: {hide: true}}
script:
  - speed: [60, 0]
  - frames: 40
  - frames: 40
  - frames: 40
  - frames: 40
  - frames: 40
");
            host.RunScript();
            // Step lines begin with '#'. Each 40-frame step moves the player 40 px, to x 56, 96,
            // 136, 176 and 216, one trigger passed per step after the first.
            List<string> steps = TestMap.Output.Where(line => line.StartsWith("#")).ToList();
            // At x 56 only the preventStart trigger, x 0 to 24, has been crossed, so the timer
            // hasn't run.
            Assert.Contains(" time=0 timer=stopped ", steps[1]);
            Assert.Contains(" time=6666640 timer=started ", steps[2]);
            // Once the stop trigger at 120 is passed, time holds; steps[5] shows the same value,
            // now also hidden after x 180.
            Assert.Contains(" time=9999960 timer=started,stopped ", steps[3]);
            Assert.Contains(" time=9999960 timer=started,stopped,hidden ", steps[5]);
        }
    }
}
