/*
 * Extends Celeste's FancyText parser with ^ and /^ commands and measures parsed text. On load, two
 * hooks are installed on the private FancyText.Parse. An IL hook passes each parsed command name
 * to OnFancyTextParseParam before the built-in command checks, and that handler sets the parser's
 * currentScale through DynamicData. A wrapping Hook copies the parser's maxLineWidth onto the
 * returned Text, where CalcLinesWidth reads it back. CalcLinesHeight works only from the parsed
 * nodes.
 */
using Celeste;
using Microsoft.Xna.Framework.Graphics;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using Celeste.Mod;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Reflection;

namespace Bitsbolts.Components {
    public static class FancyTextExt {
        /// <summary>
        /// Both hooks are kept so OnUnload can dispose them and restore the original Parse.
        /// </summary>
        private static ILHook ILFancyTextParseHook;
        private static Hook OnFancyTextParseHook;

        [OnLoad]
        public static void OnLoad() {
            // Both hooks target the same method: the ILHook rewrites its body, while the Hook
            // wraps each call to it.
            ILFancyTextParseHook = new ILHook(typeof(Celeste.FancyText).GetMethod("Parse", BindingFlags.Instance | BindingFlags.NonPublic), ILFancyTextParse);
            OnFancyTextParseHook = new Hook(typeof(Celeste.FancyText).GetMethod("Parse", BindingFlags.Instance | BindingFlags.NonPublic), typeof(FancyTextExt).GetMethod("OnFancyTextParse", BindingFlags.Static | BindingFlags.NonPublic));
        }
        [OnUnload]
        public static void OnUnload() {
            ILFancyTextParseHook.Dispose();
            OnFancyTextParseHook.Dispose();
        }

        /// <summary>
        /// Sums line heights up to the first NewPage. Each line uses the largest Char scale on it,
        /// or 1 if it ended with a NewLine and held no characters. Example: LineHeight 10, a line
        /// with scales 1 and 2, a NewLine, then a line of scale 1 gives 20 + 10 = 30.
        /// </summary>
        public static float CalcLinesHeight(this FancyText.Text text) {
            PixelFontSize pixelFontSize = text.Font.Get(text.BaseSize);
            float height = 0f;
            float lineScale = 0;
            foreach (FancyText.Node node in text.Nodes) {
                if (node is FancyText.NewPage)
                    break;
                if (node is FancyText.NewLine) {
                    if (lineScale == 0) {
                        lineScale = 1f;
                    }
                    height += (pixelFontSize.LineHeight * lineScale);
                    lineScale = 0;
                    continue;
                } else {
                    if (node is FancyText.Char @char) {
                        lineScale = Math.Max(@char.Scale, lineScale);
                    }
                }
            }
            // The last line has no closing NewLine, so it is added here; it adds nothing if it
            // holds no Char nodes.
            height += (pixelFontSize.LineHeight * lineScale);
            return height;
        }


        /// <summary>
        /// Reads the value stored by OnFancyTextParse, so it applies to Text produced while the
        /// hooks are installed.
        /// </summary>
        public static float CalcLinesWidth(this FancyText.Text text) {
            return DynamicData.For(text).Get<float>("bitsbolts_maxLineWidth");
        }

        /// <summary>
        /// Finds the local that stores the first new List&lt;string&gt;(), then moves to just
        /// before the first comparison of the command string against "/&gt;&gt;".
        /// </summary>
        static void ILFancyTextParse(ILContext il) {
            ILCursor cursor = new ILCursor(il);

            // This placeholder is overwritten by MatchStloc and is only used after that match
            // succeeds.
            int listIndex = -69;
            if (!cursor.TryGotoNext(
                instr => instr.MatchNewobj<List<string>>(),
                instr => instr.MatchStloc(out listIndex))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.FancyTextExt", $"IL@{cursor.Index}: Hook failed to find list = new List() in FancyText.Parse");
                return;
            } else {
                Logger.Log("Bitsbolts.FancyTextExt", $"IL@{cursor.Index}: Grabbing local variable list in FancyText.Parse after list = new List()");
            }

            if (!cursor.TryGotoNext(MoveType.Before,
                instr => instr.MatchLdstr("/>>"),
                instr => instr.MatchCallvirt<string>("Equals"))) {
                Logger.Log(LogLevel.Error, "Bitsbolts.FancyTextExt", $"IL@{cursor.Index}: Hook failed to find text.Equals(\"/>>\") in FancyText.Parse");
                return;
            } else {
                Logger.Log("Bitsbolts.FancyTextExt", $"IL@{cursor.Index}: Adding delegate branch in FancyText.Parse before text.Equals(\"/>>\")");
            }

            // At this point the stack top is the command string that Equals is about to compare.
            // Dup copies it, so the original comparison still runs after the delegate consumes the
            // copy along with this and the argument list.
            cursor.Emit(OpCodes.Dup);
            cursor.Emit(OpCodes.Ldarg_0);
            // Ldloc_S takes a byte operand, so the list's local index must fit in 0 to 255.
            cursor.Emit(OpCodes.Ldloc_S, (byte)listIndex);
            cursor.EmitDelegate<Action<string, FancyText, List<string>>>(OnFancyTextParseParam);
        }

        /// <summary>
        /// "^" takes its scale from the first argument, parsed with the invariant culture. With no
        /// argument the scale is 1, and an argument that fails to parse leaves TryParse's 0. "/^"
        /// resets the scale to 1. Other commands change nothing and continue into the built-in
        /// checks.
        /// </summary>
        static void OnFancyTextParseParam(string cmd, FancyText text, List<string> args) {
            DynamicData data = DynamicData.For(text);
            if (cmd.Equals("^")) {
                float result = 1f;
                if (args.Count > 0) {
                    float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                }
                data.Set("currentScale", result);
                return;
            } else if (cmd.Equals("/^")) {
                data.Set("currentScale", 1f);
                return;

            }
        }
        delegate FancyText.Text OnFancyTextParse_orig(FancyText self);
        /// <summary>
        /// Runs the original parse first. It then stores the int maxLineWidth as a float on the
        /// result, under a key prefixed to avoid clashes.
        /// </summary>
        static FancyText.Text OnFancyTextParse(OnFancyTextParse_orig orig, FancyText self) {
            FancyText.Text text = orig(self);

            // Workaround for private members.
            DynamicData.For(text).Set("bitsbolts_maxLineWidth", (float)DynamicData.For(self).Get<int>("maxLineWidth"));

            return text;
        }
    }
}
