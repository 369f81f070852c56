/*
 * Changes how chapters whose SID starts with "bitsbolts/" are treated by two level set menus, by
 * rewriting their IL. The starting level set picker on a file select slot steps its area index
 * past such chapters. The Enter state machine of the chapter select treats them as if they were in
 * the starting level set. Load installs both hooks and Unload removes them; the Attributes
 * dispatcher calls both methods.
 */
using System;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Bitsbolts {
	static class AreaVisibility {
		/// <summary>
		/// Kept so Unload can dispose the manual ILHook; the picker hook is an event and is removed
		/// with -=.
		/// </summary>
		private static IDetour ILOuiHelperChapterSelectLevelSetEnterHook;

        [OnLoad]
		private static void Load() {
			IL.Celeste.Mod.UI.OuiFileSelectSlotLevelSetPicker.changeStartingLevelSet += ILOuiFileSelectSlotLevelSetPickerChangeStartingLevelSet;
            // Enter is a state machine method, so its real body is in the generated method that
            // GetStateMachineTarget returns; hooking Enter itself would patch only the stub.
            ILOuiHelperChapterSelectLevelSetEnterHook = new ILHook(typeof(OuiHelper_ChapterSelect_LevelSet).GetMethod("Enter").GetStateMachineTarget(), ILOuiHelperChapterSelectLevelSetEnter);
		}

        [OnUnload]
		private static void Unload() {
			IL.Celeste.Mod.UI.OuiFileSelectSlotLevelSetPicker.changeStartingLevelSet -= ILOuiFileSelectSlotLevelSetPickerChangeStartingLevelSet;
            ILOuiHelperChapterSelectLevelSetEnterHook.Dispose();
		}

        /// <summary>
        /// Injects code just before the original reads AreaData.Areas[local 0], so the index in
        /// local 0 is replaced before the original uses it. If the match fails, an error is logged
        /// and the method is left unpatched.
        /// </summary>
        private static void ILOuiFileSelectSlotLevelSetPickerChangeStartingLevelSet(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            // AfterLabel puts the cursor before ldarg.0 and moves any branch labels onto the
            // emitted code, so jumps to that read also run the skip.
            if (!cursor.TryGotoNext(MoveType.AfterLabel
                , instr => instr.MatchLdarg(0)
                , instr => instr.MatchLdsfld<AreaData>("Areas")
                , instr => instr.MatchLdloc(0)
                , instr => instr.MatchCallvirt<List<AreaData>>("get_Item")
                )) {
                Logger.Log(LogLevel.Error, "Bitsbolts.AreaVisibility", $"IL@{cursor.Index}: Hook failed to find Area.get_Item()");
                return;
            }

            // The current index (local 0) and the step direction (argument 1) become the
            // delegate's inputs, and its result is stored back into local 0.
            cursor.Emit(OpCodes.Ldloc_0);
            cursor.Emit(OpCodes.Ldarg_1);
            // Keeps stepping in the picker's direction while the area is a mod chapter, wrapping
            // at both ends. With 10 areas, id 9 and direction 1 gives 0, and id 0 and direction -1
            // gives 9; a run of mod chapters is stepped over whole.
            cursor.EmitDelegate<Func<int, int, int>>((id, direction) => {
                while (AreaData.Areas[id].SID.StartsWith("bitsbolts/"))
                    id = (id + direction + AreaData.Areas.Count) % AreaData.Areas.Count;

                return id;
            });
            cursor.Emit(OpCodes.Stloc_0);
        }

        private static void ILOuiHelperChapterSelectLevelSetEnter(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            // The area local is captured by MatchLdloc(out ...) so the same slot can be reloaded
            // later without hardcoding its index.
            int areaDataLocal = 0;
            if (!cursor.TryGotoNext(MoveType.After
                , instr => instr.MatchLdloc(out areaDataLocal)
                , instr => instr.MatchCallvirt<AreaData>("get_LevelSet")
                , instr => instr.MatchLdloc(3)
                , instr => instr.MatchCall<string>("op_Inequality")
                )) {
                Logger.Log(LogLevel.Error, "Bitsbolts.AreaVisibility", $"IL@{cursor.Index}: Hook failed to find area.LevelSet != startLevelSet");
                return;
            }
            // The stack holds the bool from op_Inequality; pushing the area gives the delegate
            // (orig, area). A chapter from another level set with SID bitsbolts/x gives true &&
            // false = false.
            cursor.Emit(OpCodes.Ldloc, areaDataLocal);
            cursor.EmitDelegate<Func<bool, AreaData, bool>>((orig, area) => orig && !area.SID.StartsWith("bitsbolts/"));
        }
	}
}
