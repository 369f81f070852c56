/*
 * Checks that loading the module wires up all its parts and that unloading undoes them. While the
 * module is loaded, an opened passage widens the bounds and {^ 2} scales text. Unload reverts
 * both, Load brings the bounds back, and no errors are logged throughout.
 */
using Celeste;
using Celeste.Mod;
using Example;
using Microsoft.Xna.Framework;
using Xunit;

namespace Bitsbolts.Tests {
    public class ModuleTests {
        [Fact]
        public void LoaderStartsEveryPartAndUnloadGivesTheGameBack() {
            Host host = TestMap.Start(TestMap.TwoRooms(""));
            Level level = host.Level;
            Assert.True(TestMap.NoErrorLogged);
            Assert.NotNull(PassageExt.Tags.Lucid);
            Assert.StartsWith("Passages Controller: False (Opens the rooms", Everest.SettingsMenu(Host.Module)[0]);

            // Room b sits at x 320, so opening it beside room a makes the level bounds span x 0 to
            // 640.
            level.OpenPassage(new List<LevelData> { level.Session.MapData.Get("b") });
            Assert.Equal(new Rectangle(0, 0, 640, 184), level.Bounds);
            Assert.Equal(2f, FancyText.Parse("{^ 2}x{/^}", 1000, 1).Nodes.OfType<FancyText.Char>().Single().Scale);

            // Unload must shrink the still-open level back to room a's 320-wide bounds rather than
            // leave the rooms joined.
            Host.Module.Unload();
            Assert.Equal(new Rectangle(0, 0, 320, 184), level.Bounds);
            Assert.Equal(1f, FancyText.Parse("{^ 2}x{/^}", 1000, 1).Nodes.OfType<FancyText.Char>().Single().Scale);

            Host.Module.Load();
            Assert.Equal(new Rectangle(0, 0, 640, 184), level.Bounds);
            Assert.True(TestMap.NoErrorLogged);
        }
    }
}
