// Stand-in for the IL hooks that the mod loader generates from the game (namespace IL). No runtime-detour
// library is served, so each hook reads its game method's body with Mono.Cecil from the assembly's file, lets
// every manipulator added edit it (one whose pattern fails throws from +=, and is not kept), and compiles the
// result into a DynamicMethod, Patched, that the game stand-in calls in place of its body from then on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace IL
{
    public static class DebugPerTileVisualizer
    {
        public static readonly ILBody<Action<global::DebugPerTileVisualizer, int, int, Room>> UpdateTileBody = new(typeof(global::DebugPerTileVisualizer), "orig_UpdateTile");

        public static event ILContext.Manipulator UpdateTile { add => UpdateTileBody.Add(value); remove => throw new NotSupportedException(); }
    }

    public static class UtilityVisualizer
    {
        public static readonly ILBody<Action<global::UtilityVisualizer, UtilityComparer>> ctorBody = new(typeof(global::UtilityVisualizer), "orig_ctor");

        public static event ILContext.Manipulator ctor { add => ctorBody.Add(value); remove => throw new NotSupportedException(); }
    }

    public class ILBody<T>(Type type, string method) where T : Delegate
    {
        static readonly System.Reflection.Emit.OpCode[] opcodes = typeof(System.Reflection.Emit.OpCodes).GetFields().Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null)).ToArray();

        readonly MethodInfo original = type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
        readonly List<ILContext.Manipulator> manipulators = new();
        public T Patched;

        public void Add(ILContext.Manipulator manipulator)
        {
            using var module = ModuleDefinition.ReadModule(original.Module.FullyQualifiedName);
            var context = new ILContext(module.GetType(original.DeclaringType.FullName).Methods.Single(m => m.Name == original.Name));
            foreach (var manipulate in manipulators.Append(manipulator))
            {
                manipulate(context);
            }
            Patched = Compile(context);
            manipulators.Add(manipulator);
        }

        /// <summary>Opcodes map by value, short forms to long ones, since inserted code can overflow a short branch.</summary>
        static System.Reflection.Emit.OpCode Map(Mono.Cecil.Cil.OpCode cecil)
        {
            var op = opcodes.First(o => o.Value == cecil.Value);
            return op.Name.EndsWith(".s") ? opcodes.First(o => o.Name == op.Name.Substring(0, op.Name.Length - 2)) : op;
        }

        T Compile(ILContext context)
        {
            var parameters = new[] { original.DeclaringType }.Concat(original.GetParameters().Select(p => p.ParameterType)).ToArray();
            var method = new DynamicMethod(original.Name, original.ReturnType, parameters, original.DeclaringType, true);
            var il = method.GetILGenerator();
            foreach (var local in original.GetMethodBody().LocalVariables)
            {
                il.DeclareLocal(local.LocalType);
            }
            var labels = context.Instrs.ToDictionary(i => i, i => il.DefineLabel());
            foreach (var instr in context.Instrs)
            {
                il.MarkLabel(labels[instr]);
                var op = Map(instr.OpCode);
                switch (instr.Operand)
                {
                    case null: il.Emit(op); break;
                    case Instruction target: il.Emit(op, labels[target]); break;
                    case VariableDefinition local: il.Emit(op, (short)local.Index); break;
                    case ParameterDefinition parameter: il.Emit(op, (short)parameter.Sequence); break;
                    case sbyte value: il.Emit(op, (int)value); break;
                    case int value: il.Emit(op, value); break;
                    case float value: il.Emit(op, value); break;
                    case string value: il.Emit(op, value); break;
                    // Tokens resolve through the original module; what the cursor inserted, through its table.
                    case TypeReference t: il.Emit(op, original.Module.ResolveType(t.MetadataToken.ToInt32())); break;
                    case FieldReference f: il.Emit(op, original.Module.ResolveField(f.MetadataToken.ToInt32())); break;
                    case MethodReference m:
                        var called = context.inserted.TryGetValue(m, out var invoker) ? invoker : original.Module.ResolveMethod(m.MetadataToken.ToInt32());
                        if (called is ConstructorInfo constructor) il.Emit(op, constructor);
                        else il.Emit(op, (MethodInfo)called);
                        break;
                    default: throw new NotSupportedException(instr.ToString());
                }
            }
            return (T)method.CreateDelegate(typeof(T));
        }
    }
}
