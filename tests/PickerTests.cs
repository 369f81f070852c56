/*
 * Runs scripted level-set picks over a five-area list and compares the printed picker lines. It
 * checks that areas in the bitsbolts and bitsbolts2 level sets are never landed on, whichever
 * picker is used.
 */
using Celeste;
using Example;
using Xunit;

namespace Bitsbolts.Tests {
    public class PickerTests {
        private const string Areas = @"
settings: {PassagesController: false}
areas: [{sid: bitsbolts/zero, levelSet: bitsbolts}, {sid: a/1, levelSet: a}, {sid: bitsbolts/x, levelSet: bitsbolts}, {sid: bitsbolts/y, levelSet: bitsbolts2}, {sid: b/1, levelSet: b}]
rooms:
  - {name: a, bounds: [0, 0, 320, 184], spawns: [[16, 160]], entities: [], triggers: []}
script:
";

        /// <summary>
        /// AreaData.Areas is static and the test map can replace it, so finally restores the saved
        /// list even when the script throws.
        /// </summary>
        private static List<string> Play(string script) {
            List<AreaData> areas = AreaData.Areas;
            try {
                TestMap.Start(Areas + script).RunScript();
            } finally {
                AreaData.Areas = areas;
            }
            Assert.True(TestMap.NoErrorLogged);
            // Only the picker's own lines are kept; other output is ignored.
            return TestMap.Output.Where(line => line.StartsWith("Level set")).ToList();
        }

        [Fact]
        public void FileSelectPickerStepsOverModChaptersAndWraps() {
            // From a, a run of two mod chapters is stepped over; stepping back from index 0 wraps to the end.
            Assert.Equal(new[] { "Level set picked: a", "Level set picked: b", "Level set picked: a", "Level set picked: b" },
                Play("  - pickLevelSet: 1\n  - pickLevelSet: 1\n  - pickLevelSet: 1\n  - pickLevelSet: -1\n"));
        }

        [Fact]
        public void ChapterSelectNeverCountsModChaptersAsAnotherLevelSet() {
            // Every switch lands on a or b, so the bitsbolts areas between them never count as a
            // set of their own.
            Assert.Equal(new[] { "Level set switched: a", "Level set switched: b", "Level set switched: a" },
                Play("  - switchLevelSet: 1\n  - switchLevelSet: 1\n  - switchLevelSet: -1\n"));
        }
    }
}
