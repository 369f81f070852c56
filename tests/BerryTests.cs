/*
 * Runs a map where the player, pushed right at speed 100, carries a GrablessBerry and a strawberry
 * out of room a into room b, where a GrablessBerryCollect trigger stands. The second and third
 * output lines marked with # must show both berries following first, then only the strawberry
 * following and GrablessBerry 5 of room a collected.
 */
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
      - {name: strawberry, id: 7, pos: [80, 155], size: [0, 0], nodes: [], attrs: {}}
    triggers: []
  - name: b
    bounds: [320, 0, 320, 184]
    spawns: [[16, 160]]
    entities: [{name: Bitsbolts/GrablessBerry, id: 6, pos: [40, 60], size: [0, 0], nodes: [], attrs: {}}]
    triggers: [{name: Bitsbolts/GrablessBerryCollect, id: 1, pos: [100, 100], size: [16, 84], nodes: [], attrs: {}}]
script:
  - speed: [100, 0]
  - frames: 100
  - frames: 200
");
            host.RunScript();
            List<string> steps = TestMap.Output.Where(line => line.StartsWith("#")).ToList();
            Assert.Contains(" followers=[GrablessBerry,Strawberry] berries=[] ", steps[1]);
            // Both berries are carried into room b, where the trigger collects only the GrablessBerry.
            Assert.Contains(" room=b ", steps[2]);
            Assert.Contains(" followers=[Strawberry] berries=[a:5] ", steps[2]);
            // Room b's own GrablessBerry 6 is loaded and the carried strawberry 7 is still there,
            // while the collected GrablessBerry 5 is gone.
            Assert.Equal("GrablessBerry:6,Strawberry:7", string.Join(",", host.Level.Entities.OfType<Celeste.Strawberry>().Select(berry => $"{berry.GetType().Name}:{berry.ID.ID}").OrderBy(name => name)));
            Assert.True(TestMap.NoErrorLogged);
        }
    }
}
