/*
 * Wraps values of CLR primitive types, strings, objects, arrays and pointers behind the shared
 * StackValue/ConcreteValue members so callers can read, write, copy and convert them the same way.
 * Each value wrapper holds one field, reports its CLR type, and turns incoming objects into that
 * type in SetValue, mostly through Convert. The small integer, char and bool wrappers return an
 * Int32Value from AsReference, and UInt64Value returns an Int64Value. PointerValue keeps a
 * pointer-width integer box next to the boxed pointer, and every numeric conversion goes through
 * that box. The BoxBase subclasses report IsByRef and pass reads and writes on to another
 * StackValue or a reflected field, so writes reach that target instead of a copy.
 */
using System;
using System.Reflection;

public partial class Boxing
{
    private sealed partial class DoubleValue : ConcreteValue
    {
        /// <summary>
        /// Truncates toward zero at the process pointer width: an int cast when IntPtr.Size is 4, a
        /// long cast otherwise, so 3.9 gives 3 and -3.9 gives -3. These casts are unchecked, so C#
        /// leaves the result unspecified for doubles out of range.
        /// </summary>
        public override IntPtr ToNativeInt()
        {
            return new IntPtr(IntPtr.Size != 4 ? (long)doubleValue : (int)doubleValue);
        }

        public override UIntPtr ToNativeUInt()
        {
            return new UIntPtr(IntPtr.Size != 4 ? (ulong)doubleValue : (uint)doubleValue);
        }

        /// <summary>
        /// Every cast here is checked, so a double outside the target range throws
        /// OverflowException instead of wrapping. IntPtr and UIntPtr are tested before the switch
        /// because Type.GetTypeCode reports them as TypeCode.Object.
        /// </summary>
        public override object ConvertTo(Type type, bool isUnsigned)
        {
            if (type == typeof(IntPtr))
            {
                // Goes through long on every platform; on a 32-bit process the IntPtr constructor
                // throws OverflowException when the value does not fit in an int.
                return new IntPtr(checked((long)doubleValue));
            }
            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)doubleValue));
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                    // With isUnsigned set, the double goes through a checked uint first, so
                    // negative inputs throw: -1.0 throws here but gives -1 when isUnsigned is
                    // false, while 100.0 gives 100 either way.
                    return isUnsigned ? checked((sbyte)(uint)doubleValue) : checked((sbyte)doubleValue);
                case TypeCode.Byte:
                    return checked((byte)doubleValue);
                case TypeCode.Int16:
                    // Same unsigned path as the SByte case: -5.0 throws when isUnsigned is set,
                    // and 40000.0 throws in both branches because it exceeds short.MaxValue.
                    return isUnsigned ? checked((short)(uint)doubleValue) : checked((short)doubleValue);
                case TypeCode.UInt16:
                    return checked((ushort)doubleValue);
                case TypeCode.Int32:
                    return checked((int)doubleValue);
                case TypeCode.UInt32:
                    return checked((uint)doubleValue);
                case TypeCode.Int64:
                    return checked((long)doubleValue);
                case TypeCode.UInt64:
                    return checked((ulong)doubleValue);
                // Returns the stored double unchanged. Single, Boolean, Char, Decimal and every
                // type not listed fall to the default branch and throw ArgumentException.
                case TypeCode.Double:
                    return doubleValue;
                default:
                    throw new ArgumentException();
            }
        }
    }

    private sealed partial class StringValue : ConcreteValue
    {
        private string stringValue;

        public override Type GetClrType()
        {
            return typeof(string);
        }

        /// <summary>
        /// Reports Object, not TypeCode.String, even though GetClrType returns typeof(string).
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public override StackValue Duplicate()
        {
            return new StringValue(stringValue);
        }

        public override object GetValue()
        {
            return stringValue;
        }

        public override void SetValue(object value)
        {
            // Null stays null; any other value is formatted by Convert.ToString, so the int 5 is
            // stored as "5".
            stringValue = value == null ? null : Convert.ToString(value);
        }

        /// <summary>
        /// True for any non-null string, whatever its content.
        /// </summary>
        public override bool ToBoolean()
        {
            return stringValue != null;
        }

        /// <summary>
        /// Can return null when no string is held.
        /// </summary>
        public override string ToString()
        {
            return stringValue;
        }
    }

    private sealed partial class Int16Value : StackValue
    {
        private short shortValue;

        public override Type GetClrType()
        {
            return typeof(short);
        }

        public override StackValue Duplicate()
        {
            return new Int16Value(shortValue);
        }

        public override object GetValue()
        {
            return shortValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt16 throws OverflowException for values outside the short range such as
            // 40000, and rounds fractional inputs to even, so 2.5 becomes 2.
            shortValue = Convert.ToInt16(value);
        }

        /// <summary>
        /// Sign-extends into a new Int32Value, so -2 becomes -2. The result is a separate box, and
        /// nothing written to it reaches shortValue.
        /// </summary>
        public override ConcreteValue AsReference()
        {
            return new Int32Value(ToInt32());
        }

        /// <summary>
        /// Unchecked narrowing keeps the low byte: 300 (0x12C) becomes 44, and -1 stays -1.
        /// </summary>
        public override sbyte ToSByte()
        {
            return (sbyte)shortValue;
        }

        public override byte ToByte()
        {
            return (byte)shortValue;
        }

        public override short ToInt16()
        {
            return shortValue;
        }

        public override ushort ToUInt16()
        {
            // Reinterprets the bits, so -1 becomes 65535.
            return (ushort)shortValue;
        }

        public override int ToInt32()
        {
            return shortValue;
        }

        public override uint ToUInt32()
        {
            // Sign-extends before reinterpreting, so -1 becomes 4294967295.
            return (uint)shortValue;
        }
    }

    private sealed partial class UInt16Value : StackValue
    {
        private ushort ushortValue;

        public override Type GetClrType()
        {
            return typeof(ushort);
        }

        public override StackValue Duplicate()
        {
            return new UInt16Value(ushortValue);
        }

        public override object GetValue()
        {
            return ushortValue;
        }

        public override void SetValue(object value)
        {
            ushortValue = Convert.ToUInt16(value);
        }

        public override ConcreteValue AsReference()
        {
            // Zero-extends, so 65535 becomes the Int32Value 65535, not -1.
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)ushortValue;
        }

        public override byte ToByte()
        {
            return (byte)ushortValue;
        }

        public override short ToInt16()
        {
            // Reinterprets the bits, so 65535 becomes -1 and 32768 becomes -32768.
            return (short)ushortValue;
        }

        public override ushort ToUInt16()
        {
            return ushortValue;
        }

        public override int ToInt32()
        {
            return ushortValue;
        }

        public override uint ToUInt32()
        {
            return ushortValue;
        }
    }

    /// <summary>
    /// Unlike the other small wrappers, only ToInt32 is overridden among the conversions; the rest
    /// come from the base class.
    /// </summary>
    private sealed class BoolBox : StackValue
    {
        private bool boolValue;

        public BoolBox(bool value)
        {
            boolValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(bool);
        }

        public override StackValue Duplicate()
        {
            return new BoolBox(boolValue);
        }

        public override object GetValue()
        {
            return boolValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToBoolean treats any nonzero number as true and parses "True" or "False"
            // from strings.
            boolValue = Convert.ToBoolean(value);
        }

        public override ConcreteValue AsReference()
        {
            return new Int32Value(ToInt32());
        }

        public override int ToInt32()
        {
            // Maps true to 1 and false to 0; AsReference uses this, so a bool becomes the
            // Int32Value 1 or 0.
            return boolValue ? 1 : 0;
        }
    }

    private sealed partial class CharValue : StackValue
    {
        private char charValue;

        public override Type GetClrType()
        {
            return typeof(char);
        }

        public override StackValue Duplicate()
        {
            return new CharValue(charValue);
        }

        public override object GetValue()
        {
            return charValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToChar accepts integers within the UInt16 range and one-character strings;
            // other inputs throw.
            charValue = Convert.ToChar(value);
        }

        public override ConcreteValue AsReference()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)charValue;
        }

        public override byte ToByte()
        {
            return (byte)charValue;
        }

        public override short ToInt16()
        {
            return (short)charValue;
        }

        public override ushort ToUInt16()
        {
            // Char and ushort have the same range, so the code unit is returned as a number, for
            // example 'A' as 65.
            return charValue;
        }

        public override int ToInt32()
        {
            return charValue;
        }

        public override uint ToUInt32()
        {
            return charValue;
        }
    }

    private sealed partial class ByteValue : StackValue
    {
        private byte byteValue;

        public override Type GetClrType()
        {
            return typeof(byte);
        }

        public override StackValue Duplicate()
        {
            return new ByteValue(byteValue);
        }

        public override object GetValue()
        {
            return byteValue;
        }

        public override void SetValue(object value)
        {
            byteValue = Convert.ToByte(value);
        }

        public override ConcreteValue AsReference()
        {
            // Zero-extends, so the byte 200 becomes the Int32Value 200.
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            // Reinterprets the bits, so 200 becomes -56.
            return (sbyte)byteValue;
        }

        public override byte ToByte()
        {
            return byteValue;
        }

        public override short ToInt16()
        {
            return byteValue;
        }

        public override ushort ToUInt16()
        {
            return byteValue;
        }

        public override int ToInt32()
        {
            return byteValue;
        }

        public override uint ToUInt32()
        {
            return byteValue;
        }
    }

    private sealed partial class SByteValue : StackValue
    {
        private sbyte sbyteValue;

        public override Type GetClrType()
        {
            return typeof(sbyte);
        }

        public override StackValue Duplicate()
        {
            return new SByteValue(sbyteValue);
        }

        public override object GetValue()
        {
            return sbyteValue;
        }

        public override void SetValue(object value)
        {
            sbyteValue = Convert.ToSByte(value);
        }

        public override ConcreteValue AsReference()
        {
            // Sign-extends, so -1 becomes the Int32Value -1.
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return sbyteValue;
        }

        public override byte ToByte()
        {
            // Reinterprets the bits of the sign-extended value: -1 becomes 255.
            return (byte)sbyteValue;
        }

        public override short ToInt16()
        {
            return sbyteValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)sbyteValue;
        }

        public override int ToInt32()
        {
            return sbyteValue;
        }

        public override uint ToUInt32()
        {
            // Sign-extends first, so -1 becomes 4294967295 and -128 becomes 4294967168.
            return (uint)sbyteValue;
        }
    }

    private sealed partial class UInt32Value : StackValue
    {
        private uint uintValue;

        public override Type GetClrType()
        {
            return typeof(uint);
        }

        public override StackValue Duplicate()
        {
            return new UInt32Value(uintValue);
        }

        public override object GetValue()
        {
            return uintValue;
        }

        public override void SetValue(object value)
        {
            uintValue = Convert.ToUInt32(value);
        }

        public override ConcreteValue AsReference()
        {
            // Passes through the unchecked ToInt32, so 4294967295 becomes the Int32Value -1
            // instead of throwing.
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            // Keeps the low 8 bits, so 0x1FF becomes -1.
            return (sbyte)uintValue;
        }

        public override byte ToByte()
        {
            return (byte)uintValue;
        }

        public override short ToInt16()
        {
            return (short)uintValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)uintValue;
        }

        public override int ToInt32()
        {
            // Reinterprets the bits; values above int.MaxValue come out negative, for example
            // 2147483648 becomes -2147483648.
            return (int)uintValue;
        }

        public override uint ToUInt32()
        {
            return uintValue;
        }
    }

    private sealed class UInt64Value : StackValue
    {
        private ulong ulongValue;

        public UInt64Value(ulong value)
        {
            ulongValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(ulong);
        }

        public override StackValue Duplicate()
        {
            return new UInt64Value(ulongValue);
        }

        public override object GetValue()
        {
            return ulongValue;
        }

        public override void SetValue(object value)
        {
            ulongValue = Convert.ToUInt64(value);
        }

        public override ConcreteValue AsReference()
        {
            // Reinterprets the bits into an Int64Value, so ulong.MaxValue becomes -1.
            return new Int64Value(ToInt64());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)ulongValue;
        }

        public override byte ToByte()
        {
            return (byte)ulongValue;
        }

        public override short ToInt16()
        {
            return (short)ulongValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)ulongValue;
        }

        public override int ToInt32()
        {
            // Keeps the low 32 bits, so 0x1_0000_0005 becomes 5.
            return (int)ulongValue;
        }

        public override uint ToUInt32()
        {
            return (uint)ulongValue;
        }

        public override long ToInt64()
        {
            return (long)ulongValue;
        }

        public override ulong ToUInt64()
        {
            return ulongValue;
        }
    }

    /// <summary>
    /// Holds any object reference; GetClrType reports typeof(object) whatever the runtime type of
    /// the held value.
    /// </summary>
    private sealed class ObjectValue : ConcreteValue
    {
        private object objectValue;

        public ObjectValue(object value)
        {
            objectValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(object);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public override StackValue Duplicate()
        {
            return new ObjectValue(objectValue);
        }

        public override object GetValue()
        {
            return objectValue;
        }

        public override void SetValue(object value)
        {
            objectValue = value;
        }

        public override bool ToBoolean()
        {
            // True for any non-null reference, including boxed zero or false.
            return objectValue != null;
        }
    }

    private sealed partial class PointerValue : ConcreteValue
    {
        /// <summary>
        /// The boxed pointer as passed to SetValue; GetValue and ToBoolean use it.
        /// </summary>
        private object referenceValue;
        /// <summary>
        /// Returned by GetStoredType; nothing in the code shown here reads it otherwise.
        /// </summary>
        private Type valueType;
        /// <summary>
        /// Integer copy of the address, rebuilt by SetValue and used by every numeric conversion
        /// below.
        /// </summary>
        private StackValue innerBox;

        private static unsafe StackValue CreateBox(object value)
        {
            // Pointer.Unbox needs a System.Reflection.Pointer instance; null becomes address zero.
            IntPtr pointer = value != null ? new IntPtr(Pointer.Unbox(value)) : IntPtr.Zero;
            // On a 32-bit process the address fits an Int32Value; otherwise an Int64Value keeps
            // all 64 bits.
            if (IntPtr.Size == 4)
            {
                return new Int32Value(pointer.ToInt32());
            }
            return new Int64Value(pointer.ToInt64());
        }

        public override Type GetClrType()
        {
            return typeof(object);
        }

        public Type GetStoredType()
        {
            return valueType;
        }

        /// <summary>
        /// Reports an unsigned code at pointer width, even though innerBox holds a signed integer.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            if (IntPtr.Size != 4)
            {
                return TypeCode.UInt64;
            }
            return TypeCode.UInt32;
        }

        public override StackValue Duplicate()
        {
            return new PointerValue(referenceValue, valueType);
        }

        public override object GetValue()
        {
            return referenceValue;
        }

        public override void SetValue(object value)
        {
            referenceValue = value;
            // The two fields are set in this order, so if CreateBox throws, referenceValue already
            // holds the new value and innerBox still holds the old address.
            innerBox = CreateBox(value);
        }

        public override bool ToBoolean()
        {
            // Tests the stored reference, not the address, so a boxed pointer to address zero
            // still counts as true.
            return referenceValue != null;
        }

        /// <summary>
        /// This and the conversions below return the address as an integer, with the narrowing
        /// rules of Int32Value or Int64Value, not the value it points to.
        /// </summary>
        public override sbyte ToSByte()
        {
            return innerBox.ToSByte();
        }

        public override short ToInt16()
        {
            return innerBox.ToInt16();
        }

        public override int ToInt32()
        {
            return innerBox.ToInt32();
        }

        public override long ToInt64()
        {
            return innerBox.ToInt64();
        }

        public override byte ToByte()
        {
            return innerBox.ToByte();
        }

        public override ushort ToUInt16()
        {
            return innerBox.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return innerBox.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return innerBox.ToUInt64();
        }

        public override float ToSingle()
        {
            return innerBox.ToSingle();
        }

        public override double ToDouble()
        {
            return innerBox.ToDouble();
        }

        public override IntPtr ToNativeInt()
        {
            return innerBox.ToNativeInt();
        }

        public override UIntPtr ToNativeUInt()
        {
            return innerBox.ToNativeUInt();
        }

        public override object ConvertTo(Type type, bool isUnsigned)
        {
            // Conversions go to the integer box, so the address is converted under that box's
            // rules, not the rules in DoubleValue above.
            return innerBox.ConvertTo(type, isUnsigned);
        }
    }

    private sealed partial class HandleValue : ConcreteValue
    {
        private object wrappedValue;

        public override Type GetClrType()
        {
            // Reports ValueType for any held value; SetValue keeps the stored value either null or
            // a boxed value type.
            return typeof(ValueType);
        }

        public override StackValue Duplicate()
        {
            return new HandleValue(wrappedValue);
        }

        public override object GetValue()
        {
            return wrappedValue;
        }

        public override void SetValue(object value)
        {
            // A reference-type value throws ArgumentException before the assignment, so
            // wrappedValue keeps its previous value.
            if (value != null && !(value is ValueType))
            {
                throw new ArgumentException();
            }
            wrappedValue = value;
        }
    }

    private sealed class ArrayValue : ConcreteValue
    {
        private Array arrayValue;

        public ArrayValue(Array value)
        {
            arrayValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(Array);
        }

        public override StackValue Duplicate()
        {
            return new ArrayValue(arrayValue);
        }

        public override object GetValue()
        {
            return arrayValue;
        }

        public override void SetValue(object value)
        {
            // Null is accepted; any non-array value throws InvalidCastException, leaving
            // arrayValue unchanged.
            arrayValue = (Array)value;
        }

        public override bool ToBoolean()
        {
            return arrayValue != null;
        }
    }

    /// <summary>
    /// Base for the reference-like boxes below, which pass reads and writes through to another
    /// target and report IsByRef as true.
    /// </summary>
    private abstract class BoxBase : ConcreteValue
    {
        public override bool IsByRef()
        {
            return true;
        }

        protected BoxBase()
        {
        }
    }

    /// <summary>
    /// Passes type, reads and writes to the StackValue it was built with, so a SetValue here
    /// changes that box in place.
    /// </summary>
    private sealed class OperandReference : BoxBase
    {
        private StackValue innerBox;

        public OperandReference(StackValue value)
        {
            innerBox = value;
        }

        public override Type GetClrType()
        {
            return innerBox.GetClrType();
        }

        public override StackValue Duplicate()
        {
            // The copy wraps the same inner box, so writing through either copy changes the same
            // value.
            return new OperandReference(innerBox);
        }

        public override object GetValue()
        {
            return innerBox.GetValue();
        }

        public override void SetValue(object value)
        {
            innerBox.SetValue(value);
        }

        public override bool ToBoolean()
        {
            // Tests only whether a box is held, not the boolean value of its contents.
            return innerBox != null;
        }
    }

    private sealed partial class PairBox : BoxBase
    {
        /// <summary>
        /// Reads come only from firstBox; secondBox receives each write after firstBox has
        /// converted it.
        /// </summary>
        private StackValue firstBox;
        private StackValue secondBox;

        public override Type GetClrType()
        {
            return firstBox.GetClrType();
        }

        public override StackValue Duplicate()
        {
            return new PairBox(firstBox, secondBox);
        }

        public override object GetValue()
        {
            return firstBox.GetValue();
        }

        public override void SetValue(object value)
        {
            firstBox.SetValue(value);
            // Passes firstBox's stored result instead of the raw input, so both boxes hold the
            // same converted value. If firstBox is a StringValue, writing 3 stores "3" in both. If
            // firstBox.SetValue throws, secondBox is left unchanged.
            secondBox.SetValue(firstBox.GetValue());
        }

        public override bool ToBoolean()
        {
            // Tests only whether firstBox is present, not its contents.
            return firstBox != null;
        }
    }

    /// <summary>
    /// Reads and writes a reflected field on targetObject every time, so it always sees the field's
    /// current value; a null target is how FieldInfo addresses static fields.
    /// </summary>
    private sealed class FieldBox : BoxBase
    {
        private FieldInfo fieldInfo;
        private object targetObject;

        public FieldBox(FieldInfo field, object target)
        {
            fieldInfo = field;
            targetObject = target;
        }

        public override Type GetClrType()
        {
            return fieldInfo.FieldType;
        }

        public override StackValue Duplicate()
        {
            // The copy shares the same FieldInfo and target, so both refer to the same field.
            return new FieldBox(fieldInfo, targetObject);
        }

        public override object GetValue()
        {
            return fieldInfo.GetValue(targetObject);
        }

        public override void SetValue(object value)
        {
            // FieldInfo.SetValue converts nothing itself; a value whose type cannot be assigned to
            // the field throws ArgumentException.
            fieldInfo.SetValue(targetObject, value);
        }
    }
}
