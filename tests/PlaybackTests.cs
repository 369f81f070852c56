/*
 * Tests two mechanisms. ControllingPlayback replays recorded chaser states onto the player as
 * offsets from its starting point. The session's stored-entity table lets a registered restorer
 * rebuild an entity in place of the map's copy after a save and reload. Both the restorer table
 * and the session are static and shared between tests, so a helper clears them after each test.
 */
using Bitsbolts.Components;
using Celeste;
using Celeste.Mod;
using Example;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Bitsbolts.Tests {
    public class PlaybackTests {
        [Fact]
        public void PlaybackReplaysOffsetsFacingAndAnimationThenRemovesItself() {
            Host host = TestMap.Start(TestMap.TwoRooms(""));
            Player player = host.Player;
            Vector2 start = player.Position;
            // Positions are offsets from the start, and an x scale of -1 gives left facing. The
            // last state names an unknown animation, so walk keeps playing, as checked below.
            player.Add(new ControllingPlayback(new List<Player.ChaserState> {
                new Player.ChaserState { TimeStamp = 0f, Position = Vector2.Zero, Scale = Vector2.One, Animation = "idle", HairColor = Color.Red },
                new Player.ChaserState { TimeStamp = 0.1f, Position = new Vector2(8, 0), Scale = new Vector2(-1, 1), Animation = "walk", HairColor = Color.Blue, DashDirection = -Vector2.UnitX },
                new Player.ChaserState { TimeStamp = 0.2f, Position = new Vector2(16, -4), Scale = new Vector2(-1, 1), Animation = "unknown", HairColor = Color.Green },
            }));

            // After one frame the state at time 0 applies: no offset, facing right, idle.
            host.RunFrames(1);
            Assert.Equal((start, Facings.Right, "idle"), (player.Position, player.Facing, player.Sprite.CurrentAnimationID));
            // Nine frames are 0.15 s at 60 fps, past the 0.1 s state. The position is not
            // interpolated: the player sits exactly at +8 with walk, blue hair and a left dash
            // direction.
            host.RunFrames(8);
            Assert.Equal((start + new Vector2(8, 0), Facings.Left, Facings.Left, "walk", Color.Blue, -Vector2.UnitX),
                (player.Position, player.Facing, player.Hair.Facing, player.Sprite.CurrentAnimationID, player.Hair.Color, player.DashDir));
            // Paused, the player's playback waits; it goes on once the game does.
            host.Level.Paused = true;
            host.RunFrames(30);
            Assert.Equal(start + new Vector2(8, 0), player.Position);
            host.Level.Paused = false;
            // Paused frames didn't advance the playback. Ten more frames pass 0.2 s, so the last
            // state applies and the component removes itself along with its AfterUpdateHook.
            host.RunFrames(10);
            Assert.Equal((start + new Vector2(16, -4), "walk", Color.Green), (player.Position, player.Sprite.CurrentAnimationID, player.Hair.Color));
            Assert.Null(player.Get<ControllingPlayback>());
            Assert.Null(player.Get<AfterUpdateHook>());
        }

        /// <summary>
        /// Payload saved for the test restorer; Count shows whether the value survives the YAML
        /// round trip.
        /// </summary>
        public class Stored {
            public int Count;
        }

        /// <summary>
        /// Entity built by the test restorer; it keeps the ID and data it was handed so the test
        /// can inspect them.
        /// </summary>
        public class Restored : Entity {
            public EntityID ID;
            public object Data;
        }

        /// <summary>Registers a loader-only restorer as a restorer of the mod's assembly would be, and forgets it and every stored entity afterwards.</summary>
        private static void WithRestorer(Action test) {
            // The key must equal the Name given to SerializedEntity below. DataType is Stored, the
            // type the restored Data is cast back to.
            SessionEntity.Restorers["bitsbolts_test"] = new SessionEntity.Restorer {
                Func = (id, data, name) => new Restored { ID = id, Data = data }, LoaderOnly = true, DataType = typeof(Stored),
            };
            try {
                test();
            } finally {
                SessionEntity.Restorers.Remove("bitsbolts_test");
                // Clearing the static session table keeps stored entities from leaking into the
                // next test.
                MainModule.Session.StoredEntities.Clear();
            }
        }

        private const string Berry = @"
settings: {PassagesController: false}
rooms:
  - {name: a, bounds: [0, 0, 320, 184], spawns: [[16, 160]], entities: [{name: strawberry, id: 5, pos: [100, 100]}], triggers: []}
";

        [Fact]
        public void StoredEntitiesReplaceTheMapsCopySurviveTheYamlRoundTripAndLoaderOnlyOnesSkipRespawns() => WithRestorer(() => {
            Host host = TestMap.Start(Berry);
            Assert.Single(host.Level.Entities.OfType<Strawberry>());
            // Entity a/5 is the map's strawberry, so an entry under its ID is what makes the
            // reload leave the berry out.
            MainModule.Session.StoredEntities.Set(new EntityID("a", 5), new SerializedEntity<Stored> { Name = "bitsbolts_test", Data = new Stored { Count = 3 } });

            host.Step("saveAndReload", true);
            Assert.Contains(TestMap.Output, line => line.Contains("name: bitsbolts_test") && line.Contains("Count: 3"));
            Assert.Empty(host.Level.Entities.OfType<Strawberry>());
            Restored restored = host.Level.Entities.OfType<Restored>().Single();
            Assert.Equal((new EntityID("a", 5), 3), (restored.ID, ((Stored) restored.Data).Count));

            // A death reloads the room without a full load, so the loader-only restorer doesn't
            // run and the replaced berry stays gone too.
            host.Step("die", true);
            Assert.Empty(host.Level.Entities.OfType<Restored>());
            Assert.Empty(host.Level.Entities.OfType<Strawberry>());
        });

        [Fact]
        public void UnknownStoredNamesAreRefusedOnLoadAndOnRead() => WithRestorer(() => {
            Host host = TestMap.Start(Berry);
            MainModule.Session.StoredEntities.Set(new EntityID("a", 5), new SerializedEntity<Stored> { Name = "bitsbolts_test", Data = new Stored { Count = 3 } });
            // The YAML is saved while the restorer is still registered, so it names
            // bitsbolts_test; the restorer is then removed before loading.
            string yaml = Host.Module.SaveSession();
            SessionEntity.Restorers.Remove("bitsbolts_test");

            Exception read = Record.Exception(() => Host.Module.LoadSession(yaml));
            // The error may come back wrapped, so the inner exception's message is compared when
            // there is one.
            Assert.Equal("Entity restorer for data bitsbolts_test is not registered!", (read.InnerException ?? read).Message);
            // The entry is still in the session, so starting the level fails with the same
            // message.
            KeyNotFoundException load = Assert.Throws<KeyNotFoundException>(() => Everest.StartLevel(host.Level.Session));
            Assert.Equal("Entity restorer for data bitsbolts_test is not registered!", load.Message);
        });
    }
}
