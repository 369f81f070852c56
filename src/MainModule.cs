/*
 * The Everest module entry point. Each lifecycle override forwards to Attributes.DispatchAttr with
 * the matching marker attribute type, the same attributes the components put on their static Load
 * and Unload methods.
 */
using Celeste;
using Celeste.Mod;
using System;

namespace Bitsbolts {
    public class MainModule : EverestModule {

        public static MainModule Instance;

        public MainModule() {
            // Instance is set in the constructor so the static Session and Settings accessors can
            // reach the module's data.
            Instance = this;
        }

        public override Type SessionType => typeof(ModuleSession);
        /// <summary>
        /// The cast works because Everest builds the session object from the type given by
        /// SessionType.
        /// </summary>
        public static ModuleSession Session => (ModuleSession) Instance._Session;

        public override Type SettingsType => typeof(ModuleSettings);
        public static ModuleSettings Settings => (ModuleSettings) Instance._Settings;

        public override void Load() {
            Attributes.DispatchAttr(typeof(OnLoad));
        }

        public override void LoadContent(bool firstLoad) {
            Attributes.DispatchAttr(typeof(OnLoadContent), firstLoad);
        }

        public override void Initialize() {
            Attributes.DispatchAttr(typeof(OnInitialize));
        }

        public override void Unload() {
            Attributes.DispatchAttr(typeof(OnUnload));
        }

        public override void PrepareMapDataProcessors(MapDataFixup context) {
            // The base processors are prepared before the attribute-marked ones receive the same
            // context.
            base.PrepareMapDataProcessors(context);
            Attributes.DispatchAttr(typeof(OnPrepareMapDataProcessors), context);
        }
    }
}
