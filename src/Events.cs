/*
 * Raises OnMapDataLoad for a MapData after it has loaded, updating that map's MapDataTracker
 * first. The hook on MapData.Load fires after each original load and sets a DynamicData flag on
 * the map. The LoadLevel hook fires only for a map not yet flagged, before the level loads, so
 * tracked data is ready in either order.
 */
using Celeste;
using Monocle;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System.Reflection;

namespace Bitsbolts {
    static class Events {
        private static IDetour OnCelesteMapDataLoadHook;
        internal delegate void OnMapDataLoadDelegate(MapData map);

        internal static event OnMapDataLoadDelegate OnMapDataLoad;

        [OnLoad]
        static void Load() {
            On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
            OnCelesteMapDataLoadHook = new Hook(typeof(MapData).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic),
                               typeof(Events).GetMethod("OnCelesteMapDataLoad", BindingFlags.Static | BindingFlags.NonPublic));
        }
        [OnUnload]
        static void Unload() {
            On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
            OnCelesteMapDataLoadHook.Dispose();
        }

        static void MapDataLoad(MapData mapData) {
            MapDataTracker.OnMapDataLoad(mapData);
            // The tracker is loaded before subscribers run, so handlers can query
            // mapData.GetTracker().
            OnMapDataLoad(mapData);
        }

        static void OnCelesteMapDataLoad(On.Celeste.MapData.orig_Load orig, MapData mapData) {
            orig(mapData);
            // Each run of Load fires the event again. The flag only stops the LoadLevel fallback
            // from firing a second time for this map.
            DynamicData.For(mapData).Set("_bitsbolts_event_mapdataloaded", true);
            MapDataLoad(mapData);
        }
        static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes intro, bool isFromLoader) {

            MapData mapData = level.Session.MapData;
            var data = DynamicData.For(mapData);
            // GetValueOrDefault treats a null flag as false.
            if (!data.Get<bool?>("_bitsbolts_event_mapdataloaded").GetValueOrDefault()) {
                data.Set("_bitsbolts_event_mapdataloaded", true);
                MapDataLoad(mapData);
            }
            orig(level, intro, isFromLoader);
        }
    }
}
