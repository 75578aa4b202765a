// Stand-in for MonoMod.Cil (ILContext, ILCursor, ILLabel, MoveType, Match... extensions) over Harmony's CodeInstructions.
using CodeInstruction = HarmonyLib.CodeInstruction;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Reflection;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil
{
    /// <summary>
    /// Has no AfterLabel member, unlike MonoMod's MoveType, which also offers it.
    /// </summary>
    public enum MoveType { Before, After }

    // A branch target: wraps a Harmony label.
    public partial class ILLabel
    {
        /// <summary>
        /// Holds only the Harmony label and exposes no Target instruction, unlike MonoMod's
        /// ILLabel, which points at the instruction it marks.
        /// </summary>
        internal Emit.Label label;
    }

    // The method's instructions as Cecil instructions whose operands are reflection objects, in long form:
    // ldloc/stloc carry an int index, ldc.i4 an int, branches an ILLabel.
    public partial class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodBase Method { get; }
        public List<Instruction> Instrs { get; } = new List<Instruction>();

        private readonly Emit.ILGenerator generator;
        private readonly Dictionary<Emit.Label, ILLabel> labels = new Dictionary<Emit.Label, ILLabel>();
        private readonly Dictionary<int, Emit.LocalBuilder> locals = new Dictionary<int, Emit.LocalBuilder>();
        // Harmony's labels and exception blocks stay on the instruction they came with.
        private readonly Dictionary<Instruction, CodeInstruction> origins = new Dictionary<Instruction, CodeInstruction>();

        private static readonly Dictionary<short, Emit.OpCode> emitOps = new Dictionary<short, Emit.OpCode>();
        private static readonly Dictionary<string, OpCode> cecilOps = new Dictionary<string, OpCode>();

        static ILContext()
        {
            foreach (FieldInfo f in typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var op = (Emit.OpCode)f.GetValue(null);
                emitOps[op.Value] = op;
            }
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var op = (OpCode)f.GetValue(null);
                cecilOps[op.Name] = op;
            }
        }

        internal ILContext(MethodBase method, Emit.ILGenerator generator, IEnumerable<CodeInstruction> instructions)
        {
            Method = method;
            this.generator = generator;
            foreach (CodeInstruction ci in instructions) Instrs.Add(Import(ci));
        }

        public ILLabel DefineLabel() => Wrap(generator.DefineLabel());

        private ILLabel Wrap(Emit.Label label)
        {
            if (!labels.TryGetValue(label, out ILLabel l)) labels[label] = l = new ILLabel { label = label };
            return l;
        }

        internal static Instruction Create(OpCode opcode, object operand)
        {
            Instruction i = Instruction.Create(OpCodes.Nop);
            i.OpCode = opcode;
            i.Operand = operand;
            return i;
        }

        private int LocalIndex(object operand)
        {
            if (operand is Emit.LocalBuilder lb) locals[lb.LocalIndex] = lb;
            return operand is LocalVariableInfo lv ? lv.LocalIndex : Convert.ToInt32(operand);
        }

        internal Instruction Import(CodeInstruction ci)
        {
            string name = ci.opcode.Name;
            object operand = ci.operand;
            if (ci.opcode.OperandType == Emit.OperandType.ShortInlineBrTarget) name = name.Substring(0, name.Length - 2);
            else if (name == "ldc.i4.s") { name = "ldc.i4"; operand = Convert.ToInt32(operand); }
            else if (name == "ldc.i4.m1") { name = "ldc.i4"; operand = -1; }
            else if (name.StartsWith("ldc.i4.")) { operand = name[7] - '0'; name = "ldc.i4"; }
            else if (name == "ldloc.s" || name == "stloc.s") { name = name.Substring(0, 5); operand = LocalIndex(operand); }
            else if (name == "ldloc" || name == "stloc") operand = LocalIndex(operand);
            else if (name.StartsWith("ldloc.") || name.StartsWith("stloc.")) { operand = name[6] - '0'; name = name.Substring(0, 5); }
            if (operand is Emit.Label label) operand = Wrap(label);
            else if (operand is Emit.Label[] targets) operand = Array.ConvertAll(targets, Wrap);
            Instruction instr = Create(cecilOps[name], operand);
            origins[instr] = ci;
            return instr;
        }

        internal List<CodeInstruction> Export()
        {
            var result = new List<CodeInstruction>(Instrs.Count);
            foreach (Instruction instr in Instrs)
            {
                Emit.OpCode op = emitOps[instr.OpCode.Value];
                object operand = instr.Operand;
                if ((op == Emit.OpCodes.Ldloc || op == Emit.OpCodes.Stloc) && operand is int index)
                {
                    // Harmony declares the original's locals first, in order, so an index stays valid.
                    bool load = op == Emit.OpCodes.Ldloc;
                    if (locals.TryGetValue(index, out Emit.LocalBuilder lb)) operand = lb;
                    else if (index < 4) { op = emitOps[(short)((load ? Emit.OpCodes.Ldloc_0 : Emit.OpCodes.Stloc_0).Value + index)]; operand = null; }
                    else if (index < 256) { op = load ? Emit.OpCodes.Ldloc_S : Emit.OpCodes.Stloc_S; operand = (byte)index; }
                    else operand = (short)index;
                }
                else if (operand is ILLabel l) operand = l.label;
                else if (operand is ILLabel[] ls) operand = Array.ConvertAll(ls, x => x.label);
                var ci = new CodeInstruction(op, operand);
                if (origins.TryGetValue(instr, out CodeInstruction origin))
                {
                    ci.labels = origin.labels;
                    ci.blocks = origin.blocks;
                }
                result.Add(ci);
            }
            return result;
        }
    }

    public partial class ILCursor
    {
        private readonly ILContext context;
        // Right after a successful MoveType.Before search the next search starts one further on.
        private bool skipNext;

        public int Index { get; private set; }
        public Instruction Next => Index < context.Instrs.Count ? context.Instrs[Index] : null;

        public ILCursor(ILContext il)
        {
            context = il;
        }

        public ILLabel DefineLabel() => context.DefineLabel();

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            List<Instruction> instrs = context.Instrs;
            for (int i = Index + (skipNext ? 1 : 0); i + predicates.Length <= instrs.Count; i++)
            {
                int k = 0;
                while (k < predicates.Length && predicates[k](instrs[i + k])) k++;
                if (k < predicates.Length) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                skipNext = moveType == MoveType.Before;
                return true;
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(ILContext.Create(opcode, null));
        /// <summary>
        /// Only opcodes with no operand, an int or a label can be emitted here, unlike MonoMod's
        /// ILCursor, which also has overloads for fields, methods, types, strings, floats and more.
        /// </summary>
        public ILCursor Emit(OpCode opcode, int value) => Insert(ILContext.Create(opcode, value));
        public ILCursor Emit(OpCode opcode, ILLabel label) => Insert(ILContext.Create(opcode, label));

        public ILCursor EmitDelegate<T>(T del) where T : Delegate => Insert(context.Import(CodeInstruction.CallClosure(del)));

        private ILCursor Insert(Instruction instr)
        {
            context.Instrs.Insert(Index++, instr);
            skipNext = false;
            return this;
        }
    }

    // Instruction matchers; short and macro forms were normalized on import, so only long forms are checked.
    public static partial class ILPatternMatchingExt
    {
        public static bool MatchCall(this Instruction instr, Type type, string name) =>
            instr.OpCode.Code == Code.Call && instr.Operand is MethodBase m && m.DeclaringType == type && m.Name == name;
        public static bool MatchCall<T>(this Instruction instr, string name) => instr.MatchCall(typeof(T), name);

        public static bool MatchBrfalse(this Instruction instr, out ILLabel value) => MatchLabel(instr, Code.Brfalse, out value);
        public static bool MatchBneUn(this Instruction instr, out ILLabel value) => MatchLabel(instr, Code.Bne_Un, out value);

        public static bool MatchLdloc(this Instruction instr, out int value) => MatchInt(instr, Code.Ldloc, out value);
        public static bool MatchStloc(this Instruction instr, out int value) => MatchInt(instr, Code.Stloc, out value);
        public static bool MatchLdcI4(this Instruction instr, int value) => MatchInt(instr, Code.Ldc_I4, out int v) && v == value;
        public static bool MatchLdcR4(this Instruction instr, float value) => instr.OpCode.Code == Code.Ldc_R4 && instr.Operand is float f && f == value;

        public static bool MatchLdfld<T>(this Instruction instr, string name) => MatchField(instr, Code.Ldfld, typeof(T), name);
        public static bool MatchStfld<T>(this Instruction instr, string name) => MatchField(instr, Code.Stfld, typeof(T), name);
        public static bool MatchLdsfld(this Instruction instr, Type type, string name) => MatchField(instr, Code.Ldsfld, type, name);

        public static bool MatchAdd(this Instruction instr) => instr.OpCode.Code == Code.Add;

        private static bool MatchLabel(Instruction instr, Code code, out ILLabel value)
        {
            value = instr.OpCode.Code == code ? instr.Operand as ILLabel : null;
            return value != null;
        }

        private static bool MatchInt(Instruction instr, Code code, out int value)
        {
            bool ok = instr.OpCode.Code == code && instr.Operand is int;
            value = ok ? (int)instr.Operand : default;
            return ok;
        }

        private static bool MatchField(Instruction instr, Code code, Type type, string name) =>
            instr.OpCode.Code == code && instr.Operand is FieldInfo f && f.DeclaringType == type && f.Name == name;
    }
}
