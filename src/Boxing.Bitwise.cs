/*
 * Bitwise, shift, negation and comparison operations on boxed stack values, each producing a new
 * StackValue rather than changing its operands. Binary bitwise operations switch on the type code
 * that GetBinaryResultType chooses for the operand pair. Unary and shift operations switch on the
 * operand's own type code. Compare instead ranks the two operand type codes itself and reduces
 * every outcome to -1, 0 or 1. Any type without a matching case raises InvalidOperationException.
 */
using System;

public partial class Boxing
{
    private StackValue Xor(StackValue left, StackValue right)
    {
        switch (GetBinaryResultType(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() ^ right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() ^ right.ToInt64());
            // Floating operands are not combined bitwise: the result is 0 when the process is
            // 64-bit and NaN when pointers are 4 bytes. The same rule holds in Or and And.
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size != 4 ? 0.0f : float.NaN);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size != 4 ? 0.0 : double.NaN);
            default:
                throw new InvalidOperationException();
        }
    }

    private StackValue Or(StackValue left, StackValue right)
    {
        switch (GetBinaryResultType(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() | right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() | right.ToInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size != 4 ? 0.0f : float.NaN);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size != 4 ? 0.0 : double.NaN);
            default:
                throw new InvalidOperationException();
        }
    }

    private StackValue And(StackValue left, StackValue right)
    {
        switch (GetBinaryResultType(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() & right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() & right.ToInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size != 4 ? 0.0f : float.NaN);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size != 4 ? 0.0 : double.NaN);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// The shared type is picked in a fixed order: Object, then Double, Single, Int64 and Int32. So
    /// an Int32 compared with a Double is compared as doubles. If no branch sets a result,
    /// defaultResult is used and clamped, so a defaultResult of 5 returns 1.
    /// </summary>
    private int Compare(StackValue left, StackValue right, bool isUnsigned, int defaultResult)
    {
        int result = defaultResult;
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();

        // Object operands are compared by reference only, and null sorts below any other value.
        // Two different non-null objects fall through to defaultResult.
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            if (leftValue == rightValue)
            {
                return 0;
            }
            if (rightValue == null)
            {
                return 1;
            }
            if (leftValue == null)
            {
                return -1;
            }
        }
        else if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            double leftDouble = left.ToDouble();
            // Double.CompareTo treats NaN as equal to NaN and below every number, so NaN operands
            // still give a definite order here.
            result = leftDouble.CompareTo(right.ToDouble());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            float leftSingle = left.ToSingle();
            result = leftSingle.CompareTo(right.ToSingle());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            // isUnsigned only matters for the integer branches; floating and object comparisons
            // ignore it.
            if (!isUnsigned)
            {
                long leftLong = left.ToInt64();
                result = leftLong.CompareTo(right.ToInt64());
            }
            else
            {
                ulong leftULong = left.ToUInt64();
                result = leftULong.CompareTo(right.ToUInt64());
            }
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (!isUnsigned)
            {
                int leftInt = left.ToInt32();
                result = leftInt.CompareTo(right.ToInt32());
            }
            else
            {
                uint leftUInt = left.ToUInt32();
                result = leftUInt.CompareTo(right.ToUInt32());
            }
        }

        // The sign is clamped because CompareTo promises only a sign, not a magnitude, while
        // callers get exactly -1, 0 or 1.
        if (result < 0)
        {
            return -1;
        }
        if (result > 0)
        {
            return 1;
        }
        return result;
    }

    /// <summary>
    /// Only integer types have a complement; Single and Double throw.
    /// </summary>
    private StackValue Not(StackValue value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(~value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(~value.ToInt64());
            default:
                throw new InvalidOperationException();
        }
    }

    private StackValue Negate(StackValue value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(-value.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(-value.ToInt64());
            case TypeCode.Single:
                return new SingleValue(-value.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(-value.ToDouble());
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// The shift count is always read as an Int32 and masked to the operand width. A shift of 33 on
    /// an Int32 therefore moves by 1, and a shift of 65 on an Int64 also moves by 1.
    /// </summary>
    private StackValue ShiftRight(StackValue value, StackValue shift, bool isUnsigned)
    {
        TypeCode type = value.GetTypeCode();
        if (type == TypeCode.Int32)
        {
            // An unsigned shift shifts in zero bits; the result is cast back so the stack keeps a
            // signed Int32 holding the same bits.
            if (isUnsigned)
            {
                uint unsignedValue = value.ToUInt32();
                return new Int32Value((int)(unsignedValue >> (shift.ToInt32() & 31)));
            }
            // A signed shift copies the sign bit, so -8 >> 1 gives -4.
            int signedValue = value.ToInt32();
            return new Int32Value(signedValue >> (shift.ToInt32() & 31));
        }
        if (type == TypeCode.Int64)
        {
            if (isUnsigned)
            {
                ulong unsignedLong = value.ToUInt64();
                return new Int64Value((long)(unsignedLong >> (shift.ToInt32() & 63)));
            }
            long signedLong = value.ToInt64();
            return new Int64Value(signedLong >> (shift.ToInt32() & 63));
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// A left shift has no signed and unsigned forms, since the low bits fill with zeros either
    /// way.
    /// </summary>
    private StackValue ShiftLeft(StackValue value, StackValue shift)
    {
        TypeCode type = value.GetTypeCode();
        if (type == TypeCode.Int32)
        {
            int intValue = value.ToInt32();
            return new Int32Value(intValue << (shift.ToInt32() & 31));
        }
        if (type == TypeCode.Int64)
        {
            long longValue = value.ToInt64();
            return new Int64Value(longValue << (shift.ToInt32() & 63));
        }
        throw new InvalidOperationException();
    }
}
