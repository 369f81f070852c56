// Stands in for MonoMod.Core's platform layer: a runtime that can disable inlining but cannot un-inline.
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.Core.Platforms {
    public class PlatformTriple {
        // Every argument TryDisableInlining was called with, null included.
        public static List<MethodBase> Requested { get; } = new List<MethodBase>();

        public static PlatformTriple Current { get; } = new PlatformTriple();

        public FeatureFlags SupportedFeatures { get; } = new FeatureFlags(0x10);

        public void TryDisableInlining(MethodBase method) {
            Requested.Add(method);
        }
    }

    public struct FeatureFlags {
        // Bit 4: can disable inlining; bit 5 (clear): cannot un-inline.
        public int Runtime { get; }

        internal FeatureFlags(int runtime) { Runtime = runtime; }
    }
}
