// Stand-in for MonoMod, written for this project on top of Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;

namespace MonoMod.Cil {
    public class ILContext {
        public delegate void Manipulator(ILContext il);

        internal static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        internal readonly List<ILLabel> Labels = new List<ILLabel>();

        /// <summary>
        /// Method is a reflection MethodBase in this stub, whereas MonoMod's ILContext exposes the
        /// Cecil MethodDefinition being edited.
        /// </summary>
        public MethodBase Method { get; }
        public List<Instruction> Instrs { get; } = new List<Instruction>();

        internal ILContext(MethodBase method) { Method = method; }

        // Points every branch and label aimed at from to to instead.
        internal void Retarget(Instruction from, Instruction to) {
            foreach (Instruction instr in Instrs) {
                if (instr.Operand == from) instr.Operand = to;
                else if (instr.Operand is Instruction[] targets) for (int i = 0; i < targets.Length; i++) if (targets[i] == from) targets[i] = to;
            }
            foreach (ILLabel label in Labels) if (label.Target == from) label.Target = to;
        }
    }

    public class ILLabel {
        public Instruction Target;
    }

    public enum MoveType { Before, AfterLabel, After }

    public class ILCursor {
        private readonly ILContext context;
        private readonly List<ILLabel> marked = new List<ILLabel>();
        private Instruction afterLabel;
        private int index;

        public ILCursor(ILContext context) { this.context = context; }

        // Moving the cursor forgets labels waiting for the next emitted instruction.
        public int Index {
            get => index;
            set {
                index = value;
                marked.Clear();
                afterLabel = null;
            }
        }

        public Instruction Next => index < context.Instrs.Count ? context.Instrs[index] : null;


        public ILCursor Goto(int index, MoveType moveType = MoveType.Before) {
            Index = moveType == MoveType.After ? index + 1 : index;
            if (moveType == MoveType.AfterLabel) afterLabel = Next;
            return this;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            for (int i = index; i + predicates.Length <= context.Instrs.Count; i++) if (Matches(i, predicates)) return Found(i, moveType, predicates);
            return false;
        }

        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates) => TryGotoPrev(MoveType.Before, predicates);

        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            for (int i = Math.Min(index - 1, context.Instrs.Count - predicates.Length); i >= 0; i--) if (Matches(i, predicates)) return Found(i, moveType, predicates);
            return false;
        }

        private bool Matches(int start, Func<Instruction, bool>[] predicates) => Enumerable.Range(0, predicates.Length).All(i => predicates[i](context.Instrs[start + i]));

        private bool Found(int start, MoveType moveType, Func<Instruction, bool>[] predicates) {
            Goto(moveType == MoveType.After ? start + predicates.Length - 1 : start, moveType);
            return true;
        }

        public ILCursor Emit(OpCode opcode) => Insert(opcode, null);
        public ILCursor Emit(OpCode opcode, int operand) => Insert(opcode, operand);
        public ILCursor Emit(OpCode opcode, byte operand) => Insert(opcode, operand);
        public ILCursor Emit(OpCode opcode, ILLabel operand) => Insert(opcode, operand);
        /// <summary>
        /// Field, method and type operands stay reflection objects in this stub. MonoMod instead
        /// imports them into the module as Cecil references, so the Match helpers below compare
        /// reflection members.
        /// </summary>
        public ILCursor Emit(OpCode opcode, FieldInfo operand) => Insert(opcode, operand);
        public ILCursor Emit(OpCode opcode, MethodBase operand) => Insert(opcode, operand);
        public ILCursor Emit(OpCode opcode, Type operand) => Insert(opcode, operand);
        public ILCursor Emit(OpCode opcode, string operand) => Insert(opcode, operand);

        public ILCursor EmitDelegate<T>(T del) where T : Delegate {
            HarmonyLib.CodeInstruction call = HarmonyLib.CodeInstruction.CallClosure(del);
            return Insert(ILContext.OpCodesByValue[call.opcode.Value], call.operand);
        }

        private ILCursor Insert(OpCode opcode, object operand) {
            Instruction instr = Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            if (afterLabel != null) context.Retarget(afterLabel, instr);
            marked.ForEach(label => label.Target = instr);
            context.Instrs.Insert(index, instr);
            Index = index + 1;
            return this;
        }

        public ILLabel DefineLabel() {
            ILLabel label = new ILLabel();
            context.Labels.Add(label);
            return label;
        }

        // The label aims at Next, or at the first instruction emitted here before the cursor moves.
        public ILCursor MarkLabel(ILLabel label) {
            label.Target = Next;
            marked.Add(label);
            return this;
        }
    }

    public static class ILPatternMatchingExt {
        public static bool MatchLdfld<T>(this Instruction instr, string name) => Member<T>(instr, Code.Ldfld, name);
        public static bool MatchStfld<T>(this Instruction instr, string name) => Member<T>(instr, Code.Stfld, name);
        public static bool MatchLdsfld<T>(this Instruction instr, string name) => Member<T>(instr, Code.Ldsfld, name);
        public static bool MatchCall<T>(this Instruction instr, string name) => Member<T>(instr, Code.Call, name);
        public static bool MatchCallvirt<T>(this Instruction instr, string name) => Member<T>(instr, Code.Callvirt, name);
        public static bool MatchNewobj<T>(this Instruction instr) => instr.OpCode.Code == Code.Newobj && ((MemberInfo)instr.Operand).DeclaringType == typeof(T);
        public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode.Code == Code.Ldstr && (string)instr.Operand == value;
        public static bool MatchLdarg(this Instruction instr, int index) => Variable(instr, Code.Ldarg_0, Code.Ldarg_S, Code.Ldarg, out int i) && i == index;
        public static bool MatchLdloc(this Instruction instr, int index) => MatchLdloc(instr, out int i) && i == index;
        public static bool MatchLdloc(this Instruction instr, out int index) => Variable(instr, Code.Ldloc_0, Code.Ldloc_S, Code.Ldloc, out index);
        public static bool MatchStloc(this Instruction instr, out int index) => Variable(instr, Code.Stloc_0, Code.Stloc_S, Code.Stloc, out index);

        private static bool Member<T>(Instruction instr, Code code, string name) =>
            instr.OpCode.Code == code && instr.Operand is MemberInfo member && member.DeclaringType == typeof(T) && member.Name == name;

        // Reads the index of the short forms (first..first + 3), the .s form and the long form.
        private static bool Variable(Instruction instr, Code first, Code shortForm, Code longForm, out int index) {
            Code code = instr.OpCode.Code;
            index = code >= first && code <= first + 3 ? code - first : code == shortForm || code == longForm ? Convert.ToInt32(instr.Operand) : -1;
            return index >= 0;
        }
    }
}
