/*
 * Implements subtraction, multiplication, division and remainder on StackValue operands for the
 * Boxing class. Subtract, Multiply and Divide pick a case from GetBinaryResultType, while
 * Remainder looks only at the left operand's type code. Integer results come back as Int32Value or
 * Int64Value and floating results as SingleValue or DoubleValue; Subtract also returns a
 * PointerValue when the result type is UInt32 or UInt64. The isUnsigned flag selects unsigned
 * integer conversions, or for floating types makes both operands pass through Dereference first,
 * and checkOverflow turns on checked integer arithmetic. Type codes with no case throw
 * InvalidOperationException.
 */
using System;
using System.Reflection;

public partial class Boxing
{
    /// <summary>
    /// Subtracts right from left in the case chosen by GetBinaryResultType. It is unsafe because
    /// the UInt32 and UInt64 cases build a raw void* from the difference and box it through
    /// Pointer.Box.
    /// </summary>
    private unsafe StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
    {
        TypeCode resultType = GetBinaryResultType(left, right);
        PointerValue pointer;

        switch(resultType)
        {
            case TypeCode.Int32:
                // With checkOverflow, a negative unsigned difference such as 3 - 5 throws
                // OverflowException. Without it the uint wraps to 4294967294, which the int cast
                // then reads as -2.
                if(isUnsigned)
                {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();

                    if(checkOverflow)
                        return new Int32Value((int)checked(leftValue - rightValue));
                    else
                        return new Int32Value((int)(leftValue - rightValue));
                }
                else
                {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();

                    if(checkOverflow)
                        return new Int32Value(checked(leftValue - rightValue));
                    else
                        return new Int32Value(leftValue - rightValue);
                }
            // UInt32 and UInt64 are the only result codes for which a PointerValue is returned.
            // The integer difference of the two operands becomes the address itself.
            case TypeCode.UInt32:
            {
                int offset;

                if(isUnsigned)
                {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();

                    if(checkOverflow)
                        offset = (int)checked(leftValue - rightValue);
                    else
                        offset = (int)(leftValue - rightValue);
                }
                else
                {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();

                    if(checkOverflow)
                        offset = checked(leftValue - rightValue);
                    else
                        offset = leftValue - rightValue;
                }

                // The operand that carries the result type code is taken as the pointer. That is
                // right when left's code differs, otherwise left. The cast succeeds only if that
                // operand is a PointerValue, and its stored type is reused for the result.
                pointer = (PointerValue)(left.GetTypeCode() != resultType ? right : left);
                // The int difference widens to a native-size IntPtr and is reinterpreted as a
                // void* for Pointer.Box.
                void* address = new IntPtr(offset).ToPointer();

                return new PointerValue(Pointer.Box(address, pointer.GetStoredType()), pointer.GetStoredType());
            }
            case TypeCode.Int64:
                // This follows the Int32 pattern with 64-bit conversions. Checked ulong
                // subtraction throws whenever right exceeds left.
                if(isUnsigned)
                {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();

                    if(checkOverflow)
                        return new Int64Value((long)checked(leftValue - rightValue));

                    return new Int64Value((long)(leftValue - rightValue));
                }
                else
                {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();

                    if(checkOverflow)
                        return new Int64Value(checked(leftValue - rightValue));

                    return new Int64Value(leftValue - rightValue);
                }
            case TypeCode.UInt64:
            {
                // This mirrors the UInt32 pointer case. In a 32-bit process, new IntPtr(long)
                // throws OverflowException for a difference outside the int range.
                long offset;

                if(isUnsigned)
                {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();

                    if(checkOverflow)
                        offset = (long)checked(leftValue - rightValue);
                    else
                        offset = (long)(leftValue - rightValue);
                }
                else
                {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();

                    if(checkOverflow)
                        offset = checked(leftValue - rightValue);
                    else
                        offset = leftValue - rightValue;
                }

                pointer = (PointerValue)(left.GetTypeCode() != resultType ? right : left);
                void* address = new IntPtr(offset).ToPointer();

                return new PointerValue(Pointer.Box(address, pointer.GetStoredType()), pointer.GetStoredType());
            }
            case TypeCode.Single:
                // For floating types, isUnsigned does not mean unsigned math. It makes both
                // operands go through Dereference before conversion, while the other path converts
                // them directly. checkOverflow is ignored here, so an overflowing result becomes
                // infinity instead of throwing.
                if(!isUnsigned)
                    return new SingleValue(left.ToSingle() - right.ToSingle());

                return new SingleValue(left.Dereference().ToSingle() - right.Dereference().ToSingle());
            case TypeCode.Double:
                if(!isUnsigned)
                    return new DoubleValue(left.ToDouble() - right.ToDouble());

                return new DoubleValue(left.Dereference().ToDouble() - right.Dereference().ToDouble());
            // Any result type code not listed above ends here.
            default: throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Multiplies in the case chosen by GetBinaryResultType. Unlike Subtract it has no pointer
    /// cases, so a UInt32 or UInt64 result type falls to the default and throws.
    /// </summary>
    private StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
    {
        switch(GetBinaryResultType(left, right))
        {
            case TypeCode.Int32:
                // Unchecked unsigned products wrap, so 65536u * 65536u gives 0, while the checked
                // form throws OverflowException.
                if(isUnsigned)
                {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();

                    if(checkOverflow)
                        return new Int32Value((int)checked(leftValue * rightValue));

                    return new Int32Value((int)(leftValue * rightValue));
                }
                else
                {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();

                    // The signed checked multiply throws when the product leaves the int range,
                    // for example 50000 * 50000.
                    if(checkOverflow)
                        return new Int32Value(checked(leftValue * rightValue));

                    return new Int32Value(leftValue * rightValue);
                }

            case TypeCode.Int64:
                if(isUnsigned)
                {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();

                    if(checkOverflow)
                        return new Int64Value((long)checked(leftValue * rightValue));

                    return new Int64Value((long)(leftValue * rightValue));
                }
                else
                {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();

                    if(checkOverflow)
                        return new Int64Value(checked(leftValue * rightValue));

                    return new Int64Value(leftValue * rightValue);
                }

            case TypeCode.Single:
                if(!isUnsigned)
                    return new SingleValue(left.ToSingle() * right.ToSingle());

                return new SingleValue(left.Dereference().ToSingle() * right.Dereference().ToSingle());

            case TypeCode.Double:
                if(!isUnsigned)
                    return new DoubleValue(left.ToDouble() * right.ToDouble());

                return new DoubleValue(left.Dereference().ToDouble() * right.Dereference().ToDouble());

            default: throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Divides left by right. There is no checkOverflow parameter, and integer division by zero
    /// throws DivideByZeroException whatever isUnsigned is.
    /// </summary>
    private StackValue Divide(StackValue left, StackValue right, bool isUnsigned)
    {
        switch(GetBinaryResultType(left, right))
        {
            case TypeCode.Int32:
                if(isUnsigned)
                    return new Int32Value((int)(left.ToUInt32() / right.ToUInt32()));

                // Signed integer division truncates toward zero, so -7 / 2 gives -3.
                return new Int32Value(left.ToInt32() / right.ToInt32());
            case TypeCode.Int64:
                if(isUnsigned)
                    return new Int64Value((long)(left.ToUInt64() / right.ToUInt64()));

                return new Int64Value(left.ToInt64() / right.ToInt64());
            case TypeCode.Single:
                // Floating division by zero does not throw: 1 / 0 gives positive infinity and 0 /
                // 0 gives NaN.
                if(!isUnsigned)
                    return new SingleValue(left.ToSingle() / right.ToSingle());

                return new SingleValue(
                    left.Dereference().ToSingle() / right.Dereference().ToSingle());

            case TypeCode.Double:
                if(!isUnsigned)
                    return new DoubleValue(left.ToDouble() / right.ToDouble());

                return new DoubleValue(left.Dereference().ToDouble() / right.Dereference().ToDouble());

            default: throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Computes left modulo right, choosing the case from left's type code alone rather than from
    /// GetBinaryResultType. Right is therefore converted to the left operand's width.
    /// </summary>
    private StackValue Remainder(StackValue left, StackValue right, bool isUnsigned)
    {
        switch(left.GetTypeCode())
        {
            case TypeCode.Int32:
                if(isUnsigned)
                    return new Int32Value((int)(left.ToUInt32() % right.ToUInt32()));

                // The signed remainder takes the sign of the dividend, so -7 % 2 gives -1 and 7 %
                // -2 gives 1.
                return new Int32Value(left.ToInt32() % right.ToInt32());
            case TypeCode.Int64:
                if(isUnsigned)
                    return new Int64Value((long)(left.ToUInt64() % right.ToUInt64()));

                return new Int64Value(left.ToInt64() % right.ToInt64());
            // Only Int32 and Int64 are handled, so a Single or Double left operand reaches this
            // default and throws.
            default: throw new InvalidOperationException();
        }
    }
}
