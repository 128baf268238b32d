// Stand-in for the hook library's IL editing API (MonoMod.Cil), over the real Mono.Cecil: an ILContext holds a
// method body read with Cecil, an ILCursor finds patterns in it and inserts instructions, and the matchers test
// one instruction each. IL.cs compiles the edited body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public class ILContext(MethodDefinition method)
    {
        public delegate void Manipulator(ILContext il);

        public readonly MethodDefinition Method = method;

        /// <summary>The members that the cursor inserts, back to their reflection objects.</summary>
        internal readonly Dictionary<MemberReference, MethodInfo> inserted = new();

        public Collection<Instruction> Instrs => Method.Body.Instructions;
    }

    /// <summary>Stands before the instruction at Index; what it emits goes there, and it stays after it.</summary>
    public class ILCursor(ILContext context)
    {
        public int Index;

        /// <summary>Moves to the first run of instructions from Index on that the predicates match in turn; throws when there is none.</summary>
        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates)
        {
            for (int i = Index; i + predicates.Length <= context.Instrs.Count; i++)
            {
                if (predicates.Select((match, k) => match(context.Instrs[i + k])).All(matched => matched))
                {
                    Index = i;
                    return this;
                }
            }
            throw new KeyNotFoundException("The pattern is not in " + context.Method.FullName);
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));

        /// <summary>
        /// The patched method calls callback with the values on the stack. The delegate can't be pushed under
        /// them, so its id is pushed and a static invoker fetches it.
        /// </summary>
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate
        {
            var invoke = typeof(DelegateInvoker).GetMethod(nameof(DelegateInvoker.Call)).MakeGenericMethod(typeof(T).GetGenericArguments());
            var reference = context.Method.Module.ImportReference(invoke);
            context.inserted[reference] = invoke;
            Insert(Instruction.Create(OpCodes.Ldc_I4, DelegateInvoker.Register(callback)));
            return Insert(Instruction.Create(OpCodes.Call, reference));
        }

        ILCursor Insert(Instruction instruction)
        {
            context.Instrs.Insert(Index++, instruction);
            return this;
        }
    }

    public static class DelegateInvoker
    {
        static readonly List<Delegate> delegates = new();

        internal static int Register(Delegate callback)
        {
            delegates.Add(callback);
            return delegates.Count - 1;
        }

        public static R Call<A, B, R>(A a, B b, int id) => ((Func<A, B, R>)delegates[id])(a, b);
    }

    /// <summary>Each matcher of a local or a constant also takes its short forms.</summary>
    public static class ILPatternMatchingExt
    {
        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.OpCode.Code == Code.Ldfld && Is<T>((FieldReference)instr.Operand, name);

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => (instr.OpCode.Code == Code.Call || instr.OpCode.Code == Code.Callvirt) && Is<T>((MethodReference)instr.Operand, name);

        static bool Is<T>(MemberReference member, string name) => member.DeclaringType.FullName == typeof(T).FullName && member.Name == name;

        public static bool MatchIsinst(this Instruction instr, string fullName) => instr.OpCode.Code == Code.Isinst && ((TypeReference)instr.Operand).FullName == fullName;

        public static bool MatchLdelemRef(this Instruction instr) => instr.OpCode.Code == Code.Ldelem_Ref;

        public static bool MatchLdcI4(this Instruction instr, int value) => instr.OpCode.Code switch
        {
            Code.Ldc_I4 => (int)instr.Operand == value,
            Code.Ldc_I4_S => (sbyte)instr.Operand == value,
            >= Code.Ldc_I4_M1 and <= Code.Ldc_I4_8 => instr.OpCode.Code - Code.Ldc_I4_0 == value,
            _ => false
        };

        public static bool MatchLdloc(this Instruction instr, int index) => Slot(instr, Code.Ldloc_0, Code.Ldloc_3, Code.Ldloc_S, Code.Ldloc) == index;

        public static bool MatchStloc(this Instruction instr, int index) => Slot(instr, Code.Stloc_0, Code.Stloc_3, Code.Stloc_S, Code.Stloc) == index;

        static int Slot(Instruction instr, Code first, Code last, Code shortForm, Code longForm) =>
            instr.OpCode.Code >= first && instr.OpCode.Code <= last ? instr.OpCode.Code - first
            : instr.OpCode.Code == shortForm || instr.OpCode.Code == longForm ? ((VariableDefinition)instr.Operand).Index
            : -1;
    }
}
