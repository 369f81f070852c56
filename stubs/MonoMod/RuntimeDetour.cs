// Stand-in for MonoMod, written for this project on top of Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;
using Cecil = Mono.Cecil.Cil;

namespace MonoMod {
    internal static class MonoModNamespace {}
}

namespace MonoMod.RuntimeDetour {
    public interface IDetour : IDisposable {}

    public class Hook : IDetour {
        internal readonly MethodBase Method;
        internal readonly Type OrigType;
        internal readonly Func<object[], object> Target;

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null) {}

        public Hook(MethodBase from, Delegate to) : this(from, to.GetType().GetMethod("Invoke"), to) {}

        private Hook(MethodBase from, MethodInfo signature, Delegate target) {
            OrigType = signature.GetParameters()[0].ParameterType;
            Func<object[], object> call = Detours.Invoker(signature);
            Target = target == null ? call : args => call(args.Prepend(target).ToArray());
            Method = Detours.Add(from, this);
        }

        public void Dispose() { Detours.Remove(Method, this); }
    }

    public class ILHook : IDetour {
        internal readonly MethodBase Method;
        internal readonly ILContext.Manipulator Manipulator;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
            Manipulator = manipulator;
            Method = Detours.Add(method, this);
        }

        public void Dispose() { Detours.Remove(Method, this); }
    }

    public static class HookEndpointManager {
        private static readonly List<(MethodBase Method, Delegate Hook, IDetour Detour)> added = new List<(MethodBase, Delegate, IDetour)>();

        /// <summary>
        /// A Manipulator passed to Add becomes an ILHook in this stub. MonoMod's
        /// HookEndpointManager takes IL manipulators through Modify and turns every delegate given
        /// to Add into a Hook.
        /// </summary>
        public static void Add(MethodBase method, Delegate hook) {
            IDetour detour = hook is ILContext.Manipulator manipulator ? new ILHook(method, manipulator) : new Hook(method, hook);
            lock (added) added.Add((method, hook, detour));
        }

        public static void Remove(MethodBase method, Delegate hook) {
            lock (added) {
                int i = added.FindIndex(e => e.Method.Equals(method) && e.Hook.Equals(hook));
                if (i < 0) return;
                added[i].Detour.Dispose();
                added.RemoveAt(i);
            }
        }
    }

    // Keeps the hooks of every method and (re)patches it through Harmony whenever they change.
    internal static class Detours {
        private static readonly Harmony harmony = new Harmony("MonoMod.StandIn");
        private static readonly Dictionary<MethodBase, List<IDetour>> detours = new Dictionary<MethodBase, List<IDetour>>();
        private static readonly Dictionary<object, object> cache = new Dictionary<object, object>();
        private static readonly Dictionary<short, OpCode> opcodes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        [ThreadStatic] private static MethodBase bypass;

        internal static MethodBase Add(MethodBase method, IDetour detour) {
            method = MethodBase.GetMethodFromHandle(method.MethodHandle, method.DeclaringType.TypeHandle);
            lock (detours) {
                if (!detours.TryGetValue(method, out List<IDetour> list)) detours[method] = list = new List<IDetour>();
                list.Add(detour);
                try {
                    Repatch(method);
                } catch {
                    list.Remove(detour);
                    Repatch(method);
                    throw;
                }
            }
            return method;
        }

        internal static void Remove(MethodBase method, IDetour detour) {
            lock (detours) if (detours[method].Remove(detour)) Repatch(method);
        }

        private static void Repatch(MethodBase method) {
            List<IDetour> list = detours[method];
            if (Harmony.GetPatchInfo(method) != null) harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            if (list.Count == 0) return;
            Type result = (method as MethodInfo)?.ReturnType ?? typeof(void);
            MethodInfo prefix = result == typeof(void) ? Own(nameof(Prefix)) : Own(nameof(PrefixResult)).MakeGenericMethod(result);
            harmony.Patch(method,
                list.Any(d => d is Hook) ? new HarmonyMethod(prefix) : null, null,
                list.Any(d => d is ILHook) ? new HarmonyMethod(Own(nameof(Transpiler))) : null);
        }

        private static MethodInfo Own(string name) => typeof(Detours).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args) {
            return RunOriginal(__originalMethod, __instance, __args, out _);
        }

        private static bool PrefixResult<T>(MethodBase __originalMethod, object __instance, object[] __args, ref T __result) {
            if (RunOriginal(__originalMethod, __instance, __args, out object result)) return true;
            __result = (T)result;
            return false;
        }

        private static bool RunOriginal(MethodBase method, object instance, object[] args, out object result) {
            result = null;
            if (bypass == method) {
                bypass = null;
                return true;
            }
            Hook[] hooks;
            lock (detours) hooks = detours[method].OfType<Hook>().ToArray();
            result = Chain(method, hooks, hooks.Length - 1, method.IsStatic ? args : args.Prepend(instance).ToArray());
            return false;
        }

        // Runs hook i with an orig delegate for hook i - 1; below hook 0 is the method's own body.
        private static object Chain(MethodBase method, Hook[] hooks, int i, object[] args) {
            if (i < 0) {
                Func<object[], object> body = Invoker(method);
                bypass = method;
                return body(args);
            }
            Delegate orig = Orig(hooks[i].OrigType, next => Chain(method, hooks, i - 1, next));
            return hooks[i].Target(args.Prepend(orig).ToArray());
        }

        // Calls method non-virtually with its this (if any) and arguments packed in an object[].
        internal static Func<object[], object> Invoker(MethodBase method) {
            lock (cache) {
                if (cache.TryGetValue(method, out object cached)) return (Func<object[], object>)cached;
                Type result = (method as MethodInfo)?.ReturnType ?? typeof(void);
                IEnumerable<Type> types = method.GetParameters().Select(p => p.ParameterType);
                if (!method.IsStatic) types = types.Prepend(method.DeclaringType);
                DynamicMethod dm = new DynamicMethod("Invoke_" + method.Name, typeof(object), new[] { typeof(object[]) }, typeof(Detours).Module, true);
                ILGenerator il = dm.GetILGenerator();
                int i = 0;
                foreach (Type type in types) {
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldc_I4, i++);
                    il.Emit(OpCodes.Ldelem_Ref);
                    il.Emit(OpCodes.Unbox_Any, type);
                }
                if (method is ConstructorInfo ctor) il.Emit(OpCodes.Call, ctor); else il.Emit(OpCodes.Call, (MethodInfo)method);
                if (result == typeof(void)) il.Emit(OpCodes.Ldnull); else if (result.IsValueType) il.Emit(OpCodes.Box, result);
                il.Emit(OpCodes.Ret);
                Func<object[], object> invoker = dm.CreateDelegate<Func<object[], object>>();
                cache[method] = invoker;
                return invoker;
            }
        }

        // Builds an orig delegate of the given type that packs its arguments and calls next.
        private static Delegate Orig(Type type, Func<object[], object> next) {
            Func<Func<object[], object>, Delegate> factory;
            lock (cache) {
                if (cache.TryGetValue(type, out object cached)) {
                    factory = (Func<Func<object[], object>, Delegate>)cached;
                } else {
                    MethodInfo invoke = type.GetMethod("Invoke");
                    ParameterExpression nextParam = Expression.Parameter(typeof(Func<object[], object>));
                    ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                    Expression body = Expression.Invoke(nextParam, Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                    if (invoke.ReturnType != typeof(void)) body = Expression.Convert(body, invoke.ReturnType);
                    factory = Expression.Lambda<Func<Func<object[], object>, Delegate>>(Expression.Lambda(type, body, parameters), nextParam).Compile();
                    cache[type] = factory;
                }
            }
            return factory(next);
        }

        // Turns Harmony's instructions into Cecil ones (branches aim at Instructions, locals are indices),
        // runs the manipulators, oldest first, and turns the result back. Exception blocks stay with their instruction;
        // a local index with no LocalBuilder stays a number, which Harmony's emitter accepts.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) {
            // Manipulators here see Harmony's reflection operands (FieldInfo, MethodInfo, Type)
            // and local indices, not the Cecil references and VariableDefinitions that MonoMod's
            // ILHook gives them.
            ILContext il = new ILContext(original);
            Dictionary<Label, Cecil.Instruction> targets = new Dictionary<Label, Cecil.Instruction>();
            Dictionary<int, LocalBuilder> locals = new Dictionary<int, LocalBuilder>();
            Dictionary<Cecil.Instruction, List<ExceptionBlock>> blocks = new Dictionary<Cecil.Instruction, List<ExceptionBlock>>();
            foreach (CodeInstruction ci in instructions) {
                Cecil.Instruction instr = Cecil.Instruction.Create(Cecil.OpCodes.Nop);
                instr.OpCode = ILContext.OpCodesByValue[ci.opcode.Value];
                instr.Operand = ci.operand is LocalBuilder local ? (locals[local.LocalIndex] = local).LocalIndex : ci.operand;
                ci.labels.ForEach(label => targets[label] = instr);
                blocks[instr] = ci.blocks;
                il.Instrs.Add(instr);
            }
            foreach (Cecil.Instruction instr in il.Instrs) {
                if (instr.Operand is Label label) instr.Operand = targets[label];
                else if (instr.Operand is Label[] labels) instr.Operand = labels.Select(l => targets[l]).ToArray();
            }
            lock (detours) foreach (ILHook hook in detours[original].OfType<ILHook>().ToArray()) hook.Manipulator(il);

            Dictionary<Cecil.Instruction, Label> defined = new Dictionary<Cecil.Instruction, Label>();
            Label LabelOf(Cecil.Instruction target) {
                if (!defined.TryGetValue(target, out Label label)) defined[target] = label = generator.DefineLabel();
                return label;
            }
            List<CodeInstruction> result = il.Instrs.Select(instr => new CodeInstruction(opcodes[instr.OpCode.Value], instr.Operand switch {
                Cecil.Instruction target => LabelOf(target),
                Cecil.Instruction[] targets => targets.Select(LabelOf).ToArray(),
                ILLabel label => LabelOf(label.Target),
                object index when instr.OpCode.OperandType is Cecil.OperandType.InlineVar or Cecil.OperandType.ShortInlineVar
                    && locals.TryGetValue(Convert.ToInt32(index), out LocalBuilder local) => local,
                object operand => operand,
                null => null,
            })).ToList();
            for (int i = 0; i < result.Count; i++) {
                if (defined.TryGetValue(il.Instrs[i], out Label label)) result[i].labels.Add(label);
                if (blocks.TryGetValue(il.Instrs[i], out List<ExceptionBlock> b)) result[i].blocks = b;
            }
            return result;
        }
    }
}
