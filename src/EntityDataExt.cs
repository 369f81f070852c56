/*
 * Reads an entity attribute as a three-state flag. The exact strings true, false and null map to
 * those values; any other string gives defaultValue.
 */
using Celeste;
using Monocle;

namespace Bitsbolts {
    static class EntityDataExt {
        internal static bool? Boolish(this EntityData self, string field, bool? defaultValue = null) {
            switch (self.Attr(field)) {
                case "true": return true;
                case "false": return false;
                case "null": return null;
            }
            return defaultValue;
        }
    }
}
