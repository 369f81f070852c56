/*
 * Tests the card that offers to turn DisableInlining on, and the sizing of FancyText scale tags.
 * PlayCard starts a level with the setting off and checks that the card's three entities appear
 * after the first frame. It then lets the caller change the level, presses keys at frame 90 and
 * steps until the card is gone or a restart is requested. KeepingState restores the static
 * inlining flag, the setting and the restart request afterwards, so tests cannot see each other's
 * changes.
 */
using Bitsbolts.Components;
using Bitsbolts.Hooks;
using Bitsbolts.Ui;
using Celeste;
using Celeste.Mod;
using Example;
using Microsoft.Xna.Framework;
using MonoMod.Core.Platforms;
using Xunit;

namespace Bitsbolts.Tests {
    public class InliningTests {
        private static readonly Type[] Card = { typeof(DisableInliningOverlay), typeof(SubrendererPostcard), typeof(TextMenu) };

        private static Type[] CardIn(Host host) => host.Level.Entities.Select(e => e.GetType()).Where(Card.Contains).ToArray();

        /// <summary>Plays the card from a fresh level load up to its menu, presses the keys, then lets it finish.</summary>
        private static Host PlayCard(Action<Level> during, params string[] keys) {
            Host host = TestMap.Start(TestMap.TwoRooms("", "{PassagesController: false, DisableInlining: false}"));
            Assert.Empty(CardIn(host));
            host.RunFrames(1);
            // Assert.Equal on arrays also fixes the order in which the three entities were added.
            Assert.Equal(Card, CardIn(host));
            during(host.Level);
            host.RunFrames(89);
            foreach (string key in keys) host.Step("press", key);
            // Restart waits for the settings write on a worker thread, so frames go at a pace it can keep.
            for (int i = 0; i < 1000 && CardIn(host).Length > 0 && !Everest.RestartRequested; i++) {
                host.RunFrames(1);
                Thread.Sleep(1);
            }
            return host;
        }

        private static void KeepingState(Action test) {
            // When no map has been started yet, one is started so that Host.Module is set before
            // the state below is read.
            if (Host.Module == null) TestMap.Start(TestMap.TwoRooms(""));
            bool disabled = Inlining.DisabledInlining, setting = MainModule.Settings.DisableInlining;
            // Each test begins with inlining not disabled, whatever an earlier test left.
            Inlining.DisabledInlining = false;
            try {
                test();
            } finally {
                Inlining.DisabledInlining = disabled;
                MainModule.Settings.DisableInlining = setting;
                Everest.RestartRequested = false;
            }
        }

        [Fact]
        public void IgnoreFadesTheCardOutEvenWhilePausedAndTurnsTheSettingOn() => KeepingState(() => {
            // The paused level checks that the card still takes input and fades. Down then confirm
            // picks its second choice.
            Host host = PlayCard(level => level.Paused = true, "down", "confirm");
            Assert.Empty(CardIn(host));
            Assert.True(MainModule.Settings.DisableInlining);
            Assert.False(Everest.RestartRequested);
        });

        [Fact]
        public void RestartSavesWritesTheSettingAndRestartsThenTheCardIsNotShownAgain() => KeepingState(() => {
            int saves = UserIO.Saves, requested = PlatformTriple.Requested.Count;
            Host host = PlayCard(level => level.Frozen = true, "confirm");
            Assert.True(Everest.RestartRequested);
            Assert.Equal(saves + 1, UserIO.Saves);
            Assert.Contains("DisableInlining: true", File.ReadAllText(Host.Module.SettingsPath));

            // The restarted game loads the module with the setting on.
            Everest.RestartRequested = false;
            Host.Module.Unload();
            Host.Module.Load();
            // Reloading adds exactly one request to PlatformTriple.Requested, and that request is
            // null.
            Assert.Equal(requested + 1, PlatformTriple.Requested.Count);
            Assert.Null(PlatformTriple.Requested[^1]);
            host = TestMap.Start(TestMap.TwoRooms("", "{PassagesController: false, DisableInlining: true}"));
            host.RunFrames(1);
            Assert.Empty(CardIn(host));
        });

        [Fact]
        public void ScaleTagsSizeTheTextByTheLargestScaleOfEachLine() {
            if (Host.Module == null) TestMap.Start(TestMap.TwoRooms(""));
            // The width of 1000 passed here is the width that Size reports below.
            FancyText.Text text = FancyText.Parse("{^ 2}Big{/^} small{n}{n}{^}plain{/>>}{^ 3}next", 1000, 5);
            Assert.Equal(new[] { 2f, 2f, 2f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 3f, 3f, 3f, 3f },
                text.Nodes.OfType<FancyText.Char>().Select(c => c.Scale));
            // Lines of 2, none and 1: 64 * 2 + 64 + 64; the next page is not counted.
            Assert.Equal(new Vector2(1000, 256), new FancyTextComponent(text, Vector2.Zero).Size);
        }
    }
}
