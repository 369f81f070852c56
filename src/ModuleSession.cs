/*
 * Per-session state kept with the Everest session: a respawn level name, stored serialized
 * entities, and two string maps of flags for loading and saving.
 */
using Celeste.Mod;
using System.Collections.Generic;

namespace Bitsbolts {
    public class ModuleSession : EverestModuleSession {

        public string RespawnPointLevel;

        public SerializedEntityLookup StoredEntities = new SerializedEntityLookup();

        internal Dictionary<string, string> SaveDataFlagsLoad = new Dictionary<string, string>();
        internal Dictionary<string, string> SaveDataFlagsSave = new Dictionary<string, string>();
    }
}
