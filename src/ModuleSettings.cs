/*
 * Mod settings with a passages-controller toggle that notifies listeners on change, and an
 * inlining switch that needs a relaunch.
 */
using Celeste.Mod;
using System;


namespace Bitsbolts {
    [SettingName("bitsbolts")]
    public class ModuleSettings : EverestModuleSettings {

        private bool _PassagesController = false;

        [SettingName("bitsbolts_setting_passagescontroller_name")]
        [SettingSubText("bitsbolts_setting_passagescontroller_sub")]
        public bool PassagesController {
            get => _PassagesController;
            set {
                _PassagesController = value;
                // The null-conditional call means changing the setting with no subscribers just
                // stores the value.
                OnPassagesControllerChange?.Invoke(value);
            }
        }

        internal static event Action<bool> OnPassagesControllerChange;

        /// <summary>
        /// The attribute marks this option as taking effect only after the game restarts.
        /// </summary>
        [SettingNeedsRelaunch]
        [SettingName("bitsbolts_setting_disableinlining_name")]
        [SettingSubText("bitsbolts_setting_disableinlining_sub")]
        public bool DisableInlining { get; set; } = false;
    }
}
