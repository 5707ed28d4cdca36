using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

public partial class Boxing
{
    private static readonly OpCode[] oneByteOpCodes = new OpCode[0x100];
    private static readonly OpCode[] twoByteOpCodes = new OpCode[0x100];
    private static readonly TypeCode[] binaryResultOrder =
    {
        TypeCode.Double, TypeCode.Single, TypeCode.Int64, TypeCode.Int32
    };

    private readonly MethodBase method;
    private readonly Module module;
    private readonly MethodBody body;
    private readonly byte[] code;
    private readonly Dictionary<int, object> tokenCache = new Dictionary<int, object>();
    private readonly Dictionary<OpCode, Action<long>> handlers = new Dictionary<OpCode, Action<long>>();
    private readonly Stack<StackValue> stack = new Stack<StackValue>();
    private StackValue[] argumentSlots;
    private StackValue[] localSlots;
    private Type[] localTypes;
    private int position;

    /// <summary>
    /// Fills the table that reads each opcode: one-byte opcodes by their value, and two-byte
    /// opcodes, which all begin with 0xFE, by their second byte.
    /// </summary>
    static Boxing()
    {
        foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var opCode = (OpCode)field.GetValue(null);
            var value = (ushort)opCode.Value;
            if (opCode.Size == 1)
                oneByteOpCodes[value] = opCode;
            else
                twoByteOpCodes[value & 0xFF] = opCode;
        }
    }

    /// <summary>
    ///     Prepares the interpreter for a compiled method
    /// </summary>
    /// <param name="method">The method whose IL body is run</param>
    public Boxing(MethodBase method)
    {
        this.method = method;
        module = method.Module;
        body = method.GetMethodBody();
        code = body.GetILAsByteArray();
        AddCoreHandlers();
        AddConversionHandlers();
        AddMemberHandlers();
    }

    /// <summary>
    ///     Runs the method's IL body on the arguments, as MethodBase.Invoke calls the method. One
    ///     Boxing runs one call at a time.
    /// </summary>
    /// <param name="instance">The object the method is called on, or null for a static method</param>
    /// <param name="arguments">The arguments, one for each parameter</param>
    /// <returns>The value the method returns, or null for a void method</returns>
    public object Invoke(object instance, object[] arguments)
    {
        lock (stack)
        {
            var parameters = method.GetParameters();
            var first = method.IsStatic ? 0 : 1;
            argumentSlots = new StackValue[first + parameters.Length];
            if (first == 1)
                argumentSlots[0] = WrapValue(instance, method.DeclaringType);
            for (var i = 0; i < parameters.Length; i++)
                argumentSlots[first + i] = WrapValue(arguments[i], parameters[i].ParameterType);

            var locals = body.LocalVariables;
            localSlots = new StackValue[locals.Count];
            localTypes = new Type[locals.Count];
            for (var i = 0; i < locals.Count; i++)
            {
                localTypes[i] = locals[i].LocalType;
                localSlots[i] = WrapValue(null, localTypes[i]);
            }

            stack.Clear();
            position = 0;
            Run();

            var returnType = method is MethodInfo ? ((MethodInfo)method).ReturnType : typeof(void);
            return returnType == typeof(void) ? null : WrapValue(PopValue(), returnType).GetValue();
        }
    }

    /// <summary>
    /// Hands each opcode to its handler until ret.
    /// </summary>
    private void Run()
    {
        while (true)
        {
            var value = code[position++];
            var opCode = value == 0xFE ? twoByteOpCodes[code[position++]] : oneByteOpCodes[value];
            if (opCode == OpCodes.Ret)
                return;

            Action<long> handler;
            if (!handlers.TryGetValue(opCode, out handler))
                throw new NotSupportedException("The opcode " + opCode.Name + " is not supported.");
            handler(ReadOperand(opCode));
        }
    }

    /// <summary>
    /// Reads the inline operand that follows an opcode. A branch operand becomes the absolute
    /// offset of its target, and a floating constant keeps its bits.
    /// </summary>
    private long ReadOperand(OpCode opCode)
    {
        long operand;
        switch (opCode.OperandType)
        {
            case OperandType.InlineNone:
                return 0;
            case OperandType.ShortInlineI:
            case OperandType.ShortInlineBrTarget:
                operand = (sbyte)code[position];
                position += 1;
                break;
            case OperandType.ShortInlineVar:
                operand = code[position];
                position += 1;
                break;
            case OperandType.InlineVar:
                operand = BitConverter.ToUInt16(code, position);
                position += 2;
                break;
            case OperandType.InlineI8:
            case OperandType.InlineR:
                operand = BitConverter.ToInt64(code, position);
                position += 8;
                break;
            default:
                operand = BitConverter.ToInt32(code, position);
                position += 4;
                break;
        }
        if (opCode.OperandType == OperandType.ShortInlineBrTarget || opCode.OperandType == OperandType.InlineBrTarget)
            operand += position;
        return operand;
    }

    private void AddCoreHandlers()
    {
        handlers.Add(OpCodes.Nop, operand => { });

        OpCode[] constants =
        {
            OpCodes.Ldc_I4_M1, OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3,
            OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5, OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7, OpCodes.Ldc_I4_8
        };
        for (var i = 0; i < constants.Length; i++)
        {
            var constant = i - 1;
            handlers.Add(constants[i], operand => Push(new Int32Value(constant)));
        }
        handlers.Add(OpCodes.Ldc_I4_S, operand => Push(new Int32Value((int)operand)));
        handlers.Add(OpCodes.Ldc_I4, operand => Push(new Int32Value((int)operand)));
        handlers.Add(OpCodes.Ldc_I8, operand => Push(new Int64Value(operand)));
        handlers.Add(OpCodes.Ldc_R4, operand => Push(new SingleValue(BitConverter.Int32BitsToSingle((int)operand))));
        handlers.Add(OpCodes.Ldc_R8, operand => Push(new DoubleValue(BitConverter.Int64BitsToDouble(operand))));
        handlers.Add(OpCodes.Ldnull, operand => Push(new ObjectValue(null)));

        OpCode[] loadArguments = { OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldarg_3 };
        OpCode[] loadLocals = { OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3 };
        OpCode[] storeLocals = { OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3 };
        for (var i = 0; i < 4; i++)
        {
            var index = i;
            handlers.Add(loadArguments[i], operand => Push(argumentSlots[index].AsReference()));
            handlers.Add(loadLocals[i], operand => Push(localSlots[index].AsReference()));
            handlers.Add(storeLocals[i], operand => StoreLocal(index));
        }
        handlers.Add(OpCodes.Ldarg_S, operand => Push(argumentSlots[operand].AsReference()));
        handlers.Add(OpCodes.Ldarg, operand => Push(argumentSlots[operand].AsReference()));
        handlers.Add(OpCodes.Ldloc_S, operand => Push(localSlots[operand].AsReference()));
        handlers.Add(OpCodes.Ldloc, operand => Push(localSlots[operand].AsReference()));
        handlers.Add(OpCodes.Stloc_S, operand => StoreLocal(operand));
        handlers.Add(OpCodes.Stloc, operand => StoreLocal(operand));

        handlers.Add(OpCodes.Dup, operand => Push(stack.Peek().Duplicate()));
        handlers.Add(OpCodes.Pop, operand => PopValue());

        AddBranch(OpCodes.Br, OpCodes.Br_S, () => true);
        AddBranch(OpCodes.Brtrue, OpCodes.Brtrue_S, () => PopValue().ToBoolean());
        AddBranch(OpCodes.Brfalse, OpCodes.Brfalse_S, () => !PopValue().ToBoolean());
        // The default result of Compare, used where a pair has no order, makes the signed forms
        // false and the unsigned (unordered) forms true.
        AddBranch(OpCodes.Beq, OpCodes.Beq_S, () => CompareTop(false, 1) == 0);
        AddBranch(OpCodes.Bne_Un, OpCodes.Bne_Un_S, () => CompareTop(true, 1) != 0);
        AddBranch(OpCodes.Bge, OpCodes.Bge_S, () => CompareTop(false, -1) >= 0);
        AddBranch(OpCodes.Bge_Un, OpCodes.Bge_Un_S, () => CompareTop(true, 1) >= 0);
        AddBranch(OpCodes.Bgt, OpCodes.Bgt_S, () => CompareTop(false, -1) > 0);
        AddBranch(OpCodes.Bgt_Un, OpCodes.Bgt_Un_S, () => CompareTop(true, 1) > 0);
        AddBranch(OpCodes.Ble, OpCodes.Ble_S, () => CompareTop(false, 1) <= 0);
        AddBranch(OpCodes.Ble_Un, OpCodes.Ble_Un_S, () => CompareTop(true, -1) <= 0);
        AddBranch(OpCodes.Blt, OpCodes.Blt_S, () => CompareTop(false, 1) < 0);
        AddBranch(OpCodes.Blt_Un, OpCodes.Blt_Un_S, () => CompareTop(true, -1) < 0);
        handlers.Add(OpCodes.Ceq, operand => PushBoolean(CompareTop(false, 1) == 0));
        handlers.Add(OpCodes.Cgt, operand => PushBoolean(CompareTop(false, -1) > 0));
        handlers.Add(OpCodes.Cgt_Un, operand => PushBoolean(CompareTop(true, 1) > 0));
        handlers.Add(OpCodes.Clt, operand => PushBoolean(CompareTop(false, 1) < 0));
        handlers.Add(OpCodes.Clt_Un, operand => PushBoolean(CompareTop(true, -1) < 0));

        handlers.Add(OpCodes.Sub, operand => Binary((left, right) => Subtract(left, right, false, false)));
        handlers.Add(OpCodes.Sub_Ovf, operand => Binary((left, right) => Subtract(left, right, true, false)));
        handlers.Add(OpCodes.Sub_Ovf_Un, operand => Binary((left, right) => Subtract(left, right, true, true)));
        handlers.Add(OpCodes.Mul, operand => Binary((left, right) => Multiply(left, right, false, false)));
        handlers.Add(OpCodes.Mul_Ovf, operand => Binary((left, right) => Multiply(left, right, true, false)));
        handlers.Add(OpCodes.Mul_Ovf_Un, operand => Binary((left, right) => Multiply(left, right, true, true)));
        handlers.Add(OpCodes.Div, operand => Binary((left, right) => Divide(left, right, false)));
        handlers.Add(OpCodes.Div_Un, operand => Binary((left, right) => Divide(left, right, true)));
        handlers.Add(OpCodes.Rem, operand => Binary((left, right) => Remainder(left, right, false)));
        handlers.Add(OpCodes.Rem_Un, operand => Binary((left, right) => Remainder(left, right, true)));
        handlers.Add(OpCodes.And, operand => Binary(And));
        handlers.Add(OpCodes.Or, operand => Binary(Or));
        handlers.Add(OpCodes.Xor, operand => Binary(Xor));
        handlers.Add(OpCodes.Shl, operand => Binary(ShiftLeft));
        handlers.Add(OpCodes.Shr, operand => Binary((value, shift) => ShiftRight(value, shift, false)));
        handlers.Add(OpCodes.Shr_Un, operand => Binary((value, shift) => ShiftRight(value, shift, true)));
        handlers.Add(OpCodes.Not, operand => Push(Not(PopValue())));
        handlers.Add(OpCodes.Neg, operand => Push(Negate(PopValue())));
    }

    /// <summary>
    /// Registers both forms of a branch, which jumps to its target when the condition holds.
    /// </summary>
    private void AddBranch(OpCode longForm, OpCode shortForm, Func<bool> condition)
    {
        Action<long> handler = operand =>
        {
            if (condition())
                position = (int)operand;
        };
        handlers.Add(longForm, handler);
        handlers.Add(shortForm, handler);
    }

    private StackValue PopValue()
    {
        return stack.Pop();
    }

    private void Push(StackValue value)
    {
        stack.Push(value);
    }

    private void PushBoolean(bool value)
    {
        Push(new Int32Value(value ? 1 : 0));
    }

    /// <summary>
    /// Pops the right operand, then the left, and pushes what the operation gives.
    /// </summary>
    private void Binary(Func<StackValue, StackValue, StackValue> operation)
    {
        var right = PopValue();
        var left = PopValue();
        Push(operation(left, right));
    }

    private int CompareTop(bool isUnsigned, int defaultResult)
    {
        var right = PopValue();
        var left = PopValue();
        return Compare(left, right, isUnsigned, defaultResult);
    }

    /// <summary>
    /// Stores into the slot itself, converted to the local's type, so that a reference taken to
    /// the local sees the store.
    /// </summary>
    private void StoreLocal(long index)
    {
        localSlots[index].SetValue(WrapValue(PopValue(), localTypes[index]).GetValue());
    }

    /// <summary>
    /// The type code that decides how a binary handler reads both operands: a pointer operand
    /// gives its own code, and otherwise the wider of the pair in the order Double, Single, Int64,
    /// Int32. Any other pair gives Empty, which the handlers reject.
    /// </summary>
    private static TypeCode GetBinaryResultType(StackValue left, StackValue right)
    {
        var leftType = left.GetTypeCode();
        var rightType = right.GetTypeCode();
        if (left is PointerValue)
            return leftType;
        if (right is PointerValue)
            return rightType;
        foreach (var type in binaryResultOrder)
        {
            if (leftType == type || rightType == type)
                return type;
        }
        return TypeCode.Empty;
    }
}
