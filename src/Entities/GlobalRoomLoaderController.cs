using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace Bitsbolts.Entities {
    /// <summary>
    /// Settings of one global room, read from the controller placed in it: which rooms it serves, the
    /// flags that must all hold, and whether it also loads on transitions. The map entity spawns nothing.
    /// </summary>
    [MapDataTracked("Bitsbolts/GlobalRoomLoaderController")]
    [CustomEntity("Bitsbolts/GlobalRoomLoaderController = Load")]
    public class GlobalRoomLoaderController {
        /// <summary>
        /// A global room without a controller: every room, no flags, not during transitions.
        /// </summary>
        internal static readonly GlobalRoomLoaderController DEFAULT_INSTANCE = new GlobalRoomLoaderController();

        internal readonly Dictionary<string, bool> Flags = new Dictionary<string, bool>();
        /// <summary>
        /// Null serves every room.
        /// </summary>
        internal readonly Dictionary<string, LevelData> Rooms;
        internal readonly bool DuringTransition;

        private GlobalRoomLoaderController() { }

        public GlobalRoomLoaderController(EntityData data, MapData mapData) {
            Flags = Parsing.ParseFlagstrs(data.Attr("flags", string.Empty));
            string rooms = data.Attr("rooms", string.Empty);
            Rooms = rooms == string.Empty ? null : Parsing.ParseLevelsList(rooms, mapData);
            DuringTransition = data.Bool("duringTransition");
        }

        public static Entity Load(Level level, LevelData levelData, Vector2 offset, EntityData data) => null;
    }
}
