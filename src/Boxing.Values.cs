/*
 * Holds the concrete entries that store values in argument and local slots and on the evaluation
 * stack. Int32Value, Int64Value, SingleValue and DoubleValue are the numeric stack forms.
 * EnumAccessor, IntPtrAccessor and UIntPtrAccessor keep their exact CLR type but report the
 * integer width that the binary handlers use. In these seven classes, Duplicate makes a separate
 * copy and SetValue overwrites the held field in place, so a store into a slot reaches any
 * reference taken to it.
 */
using System;

public partial class Boxing
{
    /// <summary>
    /// Dereference gives this type for bool, char and the integer types up to 32 bits, and
    /// PushBoolean and the Ldc_I4 handlers push it, so a comparison result is 1 or 0.
    /// </summary>
    private sealed class Int32Value : ConcreteValue
    {
        private int intValue;

        public Int32Value(int value)
        {
            intValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(int);
        }

        public override StackValue Duplicate()
        {
            return new Int32Value(intValue);
        }

        public override object GetValue()
        {
            return intValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt32 throws OverflowException for a value outside the int range, such as
            // a long of 3000000000. It rounds a double to even, so 2.5 gives 2, and it turns true
            // into 1.
            intValue = Convert.ToInt32(value);
        }

        public override int ToInt32()
        {
            return intValue;
        }

        public override long ToInt64()
        {
            return intValue;
        }

        /// <summary>
        /// Read as unsigned, a 32-bit entry is zero-extended: -1 gives 4294967295.
        /// </summary>
        public override ulong ToUInt64()
        {
            // The sign has to be dropped before widening: widening -1 straight to ulong would give
            // 18446744073709551615.
            return (uint)intValue;
        }
    }

    /// <summary>
    /// Dereference gives this type for both long and ulong, and Ldc_I8 pushes it.
    /// </summary>
    private sealed class Int64Value : ConcreteValue
    {
        private long longValue;

        public Int64Value(long value)
        {
            longValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(long);
        }

        public override StackValue Duplicate()
        {
            return new Int64Value(longValue);
        }

        public override object GetValue()
        {
            return longValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue instead of
            // keeping its bits.
            longValue = Convert.ToInt64(value);
        }

        /// <summary>
        /// ToUInt64 is left to the base, which casts this result, so -1 reads as unsigned
        /// 18446744073709551615, not the 4294967295 that an Int32Value gives.
        /// </summary>
        public override long ToInt64()
        {
            return longValue;
        }
    }

    /// <summary>
    /// Ldc_R4 pushes this type and Dereference gives it for a float; GetBinaryResultType ranks it
    /// below Double and above the integers.
    /// </summary>
    private sealed class SingleValue : ConcreteValue
    {
        private float singleValue;

        public SingleValue(float value)
        {
            singleValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(float);
        }

        public override StackValue Duplicate()
        {
            return new SingleValue(singleValue);
        }

        public override object GetValue()
        {
            return singleValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToSingle rounds to the nearest float, so an int of 16777217 is stored as
            // 16777216.
            singleValue = Convert.ToSingle(value);
        }

        /// <summary>
        /// Every float is exact as a double, so the checked conversion is the double's.
        /// </summary>
        public override object ConvertTo(Type type, bool isUnsigned)
        {
            return new DoubleValue(singleValue).ConvertTo(type, isUnsigned);
        }
    }

    private sealed partial class DoubleValue
    {
        private double doubleValue;

        /// <summary>
        /// Ldc_R8 builds this value from the operand's raw bits, so negative zero and NaN arrive
        /// exactly as they were encoded.
        /// </summary>
        public DoubleValue(double value)
        {
            doubleValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(double);
        }

        public override StackValue Duplicate()
        {
            return new DoubleValue(doubleValue);
        }

        public override object GetValue()
        {
            return doubleValue;
        }

        public override void SetValue(object value)
        {
            doubleValue = Convert.ToDouble(value);
        }
    }

    /// <summary>
    /// An enum slot. On the stack it reads as its underlying integer, 64-bit for a long or ulong
    /// enum and 32-bit for the rest.
    /// </summary>
    private sealed class EnumAccessor : ConcreteValue
    {
        /// <summary>
        /// GetValue returns the boxed enum itself rather than its underlying number, and GetClrType
        /// reports the enum's own type.
        /// </summary>
        private Enum enumValue;

        public EnumAccessor(Enum value)
        {
            enumValue = value;
        }

        public override Type GetClrType()
        {
            return enumValue.GetType();
        }

        public override TypeCode GetTypeCode()
        {
            // A byte-based or short-based enum reports Int32 and a ulong-based one reports Int64,
            // the same widths that Int32Value and Int64Value use on the stack.
            switch (enumValue.GetTypeCode())
            {
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return TypeCode.Int64;
                default:
                    return TypeCode.Int32;
            }
        }

        public override StackValue Duplicate()
        {
            return new EnumAccessor(enumValue);
        }

        public override object GetValue()
        {
            return enumValue;
        }

        public override void SetValue(object value)
        {
            // Enum.ToObject accepts a boxed integer of any width and keeps a number that names no
            // member; a value that is not integral, such as a double, throws ArgumentException.
            enumValue = (Enum)Enum.ToObject(enumValue.GetType(), value);
        }
    }

    /// <summary>
    /// A native int slot. On the stack it reads as an integer of pointer width.
    /// </summary>
    private sealed class IntPtrAccessor : ConcreteValue
    {
        private IntPtr pointerValue;

        public IntPtrAccessor(IntPtr value)
        {
            pointerValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(IntPtr);
        }

        public override TypeCode GetTypeCode()
        {
            // On a 64-bit process this gives Int64, so GetBinaryResultType reads a pair made of
            // this entry and an Int32Value as 64-bit.
            return IntPtr.Size == 4 ? TypeCode.Int32 : TypeCode.Int64;
        }

        public override StackValue Duplicate()
        {
            return new IntPtrAccessor(pointerValue);
        }

        public override object GetValue()
        {
            return pointerValue;
        }

        public override void SetValue(object value)
        {
            // The cast unboxes, so only a boxed IntPtr is accepted; a boxed long throws
            // InvalidCastException.
            pointerValue = (IntPtr)value;
        }

        public override long ToInt64()
        {
            // IntPtr is not IConvertible, so the base path through Convert.ToInt64 would throw;
            // the pointer is read directly instead.
            return pointerValue.ToInt64();
        }
    }

    /// <summary>
    /// A native unsigned int slot. On the stack it reads as an integer of pointer width.
    /// </summary>
    private sealed class UIntPtrAccessor : ConcreteValue
    {
        private UIntPtr pointerValue;

        public UIntPtrAccessor(UIntPtr value)
        {
            pointerValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(UIntPtr);
        }

        public override TypeCode GetTypeCode()
        {
            return IntPtr.Size == 4 ? TypeCode.Int32 : TypeCode.Int64;
        }

        public override StackValue Duplicate()
        {
            return new UIntPtrAccessor(pointerValue);
        }

        public override object GetValue()
        {
            return pointerValue;
        }

        public override void SetValue(object value)
        {
            pointerValue = (UIntPtr)value;
        }

        public override long ToInt64()
        {
            // As with IntPtrAccessor, Convert cannot read a UIntPtr, so the value goes through
            // ToUInt64.
            return (long)pointerValue.ToUInt64();
        }
    }

    private sealed partial class StringValue
    {
        public StringValue(string value)
        {
            stringValue = value;
        }
    }

    private sealed partial class Int16Value
    {
        public Int16Value(short value)
        {
            shortValue = value;
        }
    }

    private sealed partial class UInt16Value
    {
        public UInt16Value(ushort value)
        {
            ushortValue = value;
        }
    }

    private sealed partial class CharValue
    {
        public CharValue(char value)
        {
            charValue = value;
        }
    }

    private sealed partial class ByteValue
    {
        public ByteValue(byte value)
        {
            byteValue = value;
        }
    }

    private sealed partial class SByteValue
    {
        public SByteValue(sbyte value)
        {
            sbyteValue = value;
        }
    }

    private sealed partial class UInt32Value
    {
        public UInt32Value(uint value)
        {
            uintValue = value;
        }
    }

    private sealed partial class HandleValue
    {
        public HandleValue(object value)
        {
            wrappedValue = value;
        }
    }

    private sealed partial class PairBox
    {
        /// <summary>
        /// Keeps the two entries themselves, not copies made with Duplicate.
        /// </summary>
        public PairBox(StackValue first, StackValue second)
        {
            firstBox = first;
            secondBox = second;
        }
    }

    /// <summary>
    /// The numeric box is built by SetValue together with the reference.
    /// </summary>
    private sealed partial class PointerValue
    {
        public PointerValue(object value, Type type)
        {
            valueType = type;
            SetValue(value);
        }
    }
}
