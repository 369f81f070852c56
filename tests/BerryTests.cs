using Example;
using Xunit;

namespace Bitsbolts.Tests {
    public class BerryTests {
        [Fact]
        public void CollectTriggerCollectsOnlyTheCarriedGrablessBerries() {
            Host host = TestMap.Start(@"
settings: {PassagesController: false}
rooms:
  - name: a
    bounds: [0, 0, 320, 184]
    spawns: [[16, 160]]
    entities:
      - {name: Bitsbolts/GrablessBerry, id: 5, pos: [40, 155], size: [0, 0], nodes: [], attrs: {}}
      - {name: Bitsbolts/GrablessBerry, id: 6, pos: [40, 60], size: [0, 0], nodes: [], attrs: {}}
    triggers: [{name: Bitsbolts/GrablessBerryCollect, id: 1, pos: [100, 100], size: [16, 84], nodes: [], attrs: {}}]
script:
  - speed: [60, 0]
  - frames: 40
  - frames: 60
");
            host.RunScript();
            List<string> steps = TestMap.Output.Where(line => line.StartsWith("#")).ToList();
            Assert.Contains(" followers=[GrablessBerry] berries=[] ", steps[1]);
            Assert.Contains(" followers=[] berries=[a:5] ", steps[2]);
            Assert.Single(host.Level.Entities.OfType<Bitsbolts.Entities.GrablessBerry>());
            Assert.True(TestMap.NoErrorLogged);
        }
    }
}
