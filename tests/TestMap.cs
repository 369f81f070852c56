using Celeste.Mod;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bitsbolts.Tests {
    /// <summary>
    /// Plays a map file through the example's host, as a user runs it; the module is registered once.
    /// </summary>
    static class TestMap {
        internal static readonly List<string> Output = new List<string>();

        internal static Host Start(string yaml) {
            Output.Clear();
            return new Host(Host.Read(yaml), Output.Add);
        }

        /// <summary>Two rooms side by side, a and b, with the given lines under a's triggers.</summary>
        internal static string TwoRooms(string triggersOfA, string settings = "{PassagesController: false}") => $@"
settings: {settings}
rooms:
  - {{name: a, bounds: [0, 0, 320, 184], spawns: [[16, 160]], entities: [], triggers: [{triggersOfA}]}}
  - {{name: b, bounds: [320, 0, 320, 184], spawns: [[16, 160]], entities: [], triggers: []}}
";

        internal static bool NoErrorLogged => !Logger.Lines.Any(line => line.StartsWith("(Error)") || line.Contains("Hook failed"));
    }
}
