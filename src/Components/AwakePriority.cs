/*
 * IL-hooks EntityList.UpdateLists so that, just before the first load of its adding field, the
 * private toAwake list is reordered by each entity's AwakePriority. The sort is skipped until at
 * least one AwakePriority has been constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using Monocle;
using Celeste;
using Celeste.Mod;

namespace Bitsbolts.Components {
    [Tracked(false)]
    public class AwakePriority : Component {

        internal int Priority;

        internal AwakePriority(int priority) : base(false, false) {
            this.Priority = priority;
            // The static flag is private and assigned only here, so once any instance exists the
            // sort runs on every later UpdateLists.
            Constructed = true;
        }

        [OnLoad]
        internal static void Load() {
            IL.Monocle.EntityList.UpdateLists += OnEntityListUpdateLists;
        }

        [OnUnload]
        internal static void Unload() {
            IL.Monocle.EntityList.UpdateLists -= OnEntityListUpdateLists;
        }
        private static void OnEntityListUpdateLists(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            // If the pattern is not found, an error is logged and UpdateLists is left unchanged.
            if (!cursor.TryGotoNext(MoveType.Before,
                instr => instr.MatchLdfld<EntityList>("adding"))) {
                Logger.Log(LogLevel.Error, $"{nameof(Bitsbolts)}.{nameof(Components)}.{nameof(AwakePriority)}", $"IL@{cursor.Index}: Hook failed to find ldfld EntityList.adding.Clear()");
                return;
            }
            Logger.Log($"{nameof(Bitsbolts)}.{nameof(Components)}.{nameof(AwakePriority)}", $"IL@{cursor.Index}: Adding delegate callback in EntityList after toAwake.AddRange!");
            
            // Pushes the EntityList instance as the delegate's argument.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Action<EntityList>>(entityList => {
                if (Engine.Scene == null || Engine.Scene.Tracker == null || !Constructed) {
                    return;
                }

                DynamicData.For(entityList).TryGet<List<Entity>>("toAwake", out List<Entity> toAwake);
                // Entities without the component, and null entries, are keyed as 0. For example,
                // priorities 5, none and -1 give keys 5, 0 and -1.
                var sorted = toAwake.CountingSort(entity => entity?.Get<AwakePriority>()?.Priority ?? 0).ToList();
                // The list is refilled in place, so EntityList keeps using the same list object.
                toAwake.Clear();
                toAwake.AddRange(sorted);
            });
        }

        private static bool Constructed = false;
        
    }
}
