/*
 * Watches a set of session flags and reports changes through a per-flag OnChange and through
 * OnAll/OnAny, which fire only when the all-true or any-true result of the evaluated flags flips.
 * A static hook on Session.SetFlag, installed on load and removed on unload, drives every listener
 * tracked in the current scene, while EntityAwake seeds the previous results the hook compares
 * against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Monocle;

namespace Bitsbolts.Components {
    [Tracked]
    public class FlagstrListener : Component {
        internal Dictionary<string, bool> Flags;
        internal Action<string, bool> OnChange;
        bool prevAll;
        internal Action<bool> OnAll;
        bool prevAny;
        internal Action<bool> OnAny;
        internal bool TriggerOnAwake = true;

        internal FlagstrListener(): base(false, false) {}

        internal FlagstrListener(Dictionary<string, bool> flags): base(false, false) {
            Flags = flags;
        }
        internal FlagstrListener(Dictionary<string, bool> flags, bool triggerOnAwake): base(false, false) {
            Flags = flags;
            TriggerOnAwake = triggerOnAwake;
        }

        [OnLoad]
        public static void Load() {
            On.Celeste.Session.SetFlag += OnSessionSetFlag;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Session.SetFlag -= OnSessionSetFlag;
        }

        public override void EntityAwake() {
            base.EntityAwake();
            // Seeds prevAll and prevAny even when TriggerOnAwake is false, so the first later flag
            // change is compared against the real starting state rather than the default false.
            var evalFlags = Parsing.GetFlagstrs((Scene as Level).Session, Flags);
            prevAll = evalFlags.All(f => f.Value);
            prevAny = evalFlags.Any(f => f.Value);
            if (!TriggerOnAwake)
                return;
            if (OnAll != null)
                OnAll(prevAll);
            if (OnAny != null)
                OnAny(prevAny);
        }

        private static void OnSessionSetFlag(On.Celeste.Session.orig_SetFlag orig, Session self, string changeFlag, bool setTo) {
            // Read before the original call so that a set which leaves the flag unchanged can be
            // ignored; setting an already-set flag again runs no callbacks.
            bool prev = self.GetFlag(changeFlag);
            orig(self, changeFlag, setTo);
            if (prev == setTo)
                return;
            // Only components tracked in Engine.Scene are visited, and only those whose Flags has
            // the changed name as a key.
            foreach (var listener in Engine.Scene.Tracker.GetComponents<FlagstrListener>().Cast<FlagstrListener>()) {
                if (!listener.Flags.ContainsKey(changeFlag))
                    continue;
                if (listener.OnChange != null)
                    listener.OnChange(changeFlag, setTo);
                if (listener.OnAll == null && listener.OnAny == null)
                    continue;
                var evalFlags = Parsing.GetFlagstrs(self, listener.Flags);
                if (listener.OnAll != null) {
                    bool curAll = evalFlags.All(f => f.Value);
                    // Example: with two flags evaluating to true and false, prevAll is false; once
                    // the second evaluates true, curAll is true, differs, and OnAll(true) runs.
                    if (listener.prevAll != curAll)
                        listener.OnAll(curAll);
                    listener.prevAll = curAll;
                }
                if (listener.OnAny != null) {
                    bool curAny = evalFlags.Any(f => f.Value);
                    if (listener.prevAny != curAny)
                        listener.OnAny(curAny);
                    listener.prevAny = curAny;
                }
            }
        }
    }
}
