/*
 * Indexes EntityData by entity name for each MapData. At module load, names are gathered from
 * MapDataTracked attributes on classes in this assembly. When Events reports a map load, the map's
 * tracker, kept on the MapData through DynamicData and created on first request, clears and
 * refills one list per tracked name from every level's entities.
 */
using Celeste;
using Celeste.Mod.Helpers;
using Monocle;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Bitsbolts {
    internal class MapDataTracker {
        /// <summary>
        /// After Load, every tracked name has a list here, even if it is empty.
        /// </summary>
        internal Dictionary<string, List<EntityData>> EntityDatas = new Dictionary<string, List<EntityData>>();

        // Entity Datas that are meant to be tracked
        internal static HashSet<string> TrackedEntityDataNames = new HashSet<string>();

        internal MapDataTracker() {
        }

        [OnLoad]
        static void ModuleLoad() {
            Initialize();
        }

        /// <summary>
        /// Only this assembly is scanned, and duplicate names collapse in the HashSet.
        /// </summary>
        internal static void Initialize() {
            foreach (Type type in Celeste.Mod.Extensions.GetTypesSafe(typeof(MapDataTracker).Assembly)) {
                foreach (MapDataTracked tracked in type.GetCustomAttributes(typeof(MapDataTracked), false)) {
                    TrackEntityName(tracked.Name);
                }
            }
        }

        /// <summary>
        /// Existing lists are cleared rather than replaced, so lists returned earlier by
        /// GetEntityDatas see the new contents. Entries follow level order, then each level's
        /// entity order.
        /// </summary>
        internal void Load(MapData mapData) {
            foreach (string name in TrackedEntityDataNames) {
                if (!EntityDatas.ContainsKey(name)) {
                    EntityDatas[name] = new List<EntityData>();
                } else {
                    EntityDatas[name].Clear();
                }
            }
            // The loop above created a list for every tracked name, so indexing by data.Name
            // cannot miss here.
            foreach (var data in mapData.Levels.SelectMany((LevelData l) => l.Entities)) {
                if (TrackedEntityDataNames.Contains(data.Name)) {
                    EntityDatas[data.Name].Add(data);
                }
            }
        }

        /// <summary>
        /// Throws for a name that has no list yet; returns null when the list is empty.
        /// </summary>
        internal EntityData GetEntityData(string entityName) {
            List<EntityData> list = EntityDatas[entityName];
            return list.Count == 0 ? null : list[0];
        }
        internal List<EntityData> GetEntityDatas(string entityName) {
            return EntityDatas[entityName];
        }
        /// <summary>
        /// A name added after a map has loaded gets no list until that map's next Load.
        /// </summary>
        internal static void TrackEntityName(string name) {
            TrackedEntityDataNames.Add(name);
        }

        internal static void OnMapDataLoad(MapData mapData) {
            mapData.GetTracker().Load(mapData);
        }
    }

    internal static class MapDataTrackerExt {
        /// <summary>
        /// Creates and attaches a tracker on first request, so later calls for the same MapData
        /// return the same instance.
        /// </summary>
        public static MapDataTracker GetTracker(this MapData mapData) {
            DynamicData data = DynamicData.For(mapData);
            if (data.TryGet("_bitsbolts_Tracker", out var value)
                && value is MapDataTracker tracker) {
                return tracker;
            } else {
                MapDataTracker newTracker = new MapDataTracker();
                data.Set("_bitsbolts_Tracker", newTracker);
                return newTracker;
            }
        }

        /// <summary>
        /// Checks without creating, unlike GetTracker.
        /// </summary>
        public static bool HasTracker(this MapData mapData) {
            DynamicData data = DynamicData.For(mapData);
            return data.TryGet("_bitsbolts_Tracker", out var tracker)
                && tracker is MapDataTracker;
        }
    }

    /// <summary>
    /// Each class carries at most one name, and subclasses need their own attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    class MapDataTracked : Attribute {
        public string Name;
        internal MapDataTracked(string name) {
            Name = name;
        }
    }
}
