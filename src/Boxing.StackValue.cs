using System;

public partial class Boxing
{
    /// <summary>
    /// The base of every entry, in a slot or on the evaluation stack. A conversion that a class
    /// leaves out is read from the value that its GetValue gives, and narrowing wraps as an
    /// unchecked cast does.
    /// </summary>
    private abstract class StackValue
    {
        public abstract Type GetClrType();

        public abstract StackValue Duplicate();

        public abstract object GetValue();

        public abstract void SetValue(object value);

        /// <summary>
        /// The form the entry takes on the evaluation stack.
        /// </summary>
        public abstract ConcreteValue AsReference();

        /// <summary>
        /// A narrow entry reports the type code of its stack form.
        /// </summary>
        public virtual TypeCode GetTypeCode()
        {
            return AsReference().GetTypeCode();
        }

        public virtual bool IsByRef()
        {
            return false;
        }

        /// <summary>
        /// A by-reference entry gives a copy of the value that it refers to, in its stack form;
        /// any other entry gives itself.
        /// </summary>
        public StackValue Dereference()
        {
            if (!IsByRef())
            {
                return this;
            }
            switch (Type.GetTypeCode(GetClrType()))
            {
                case TypeCode.Single:
                    return new SingleValue(ToSingle());
                case TypeCode.Double:
                    return new DoubleValue(ToDouble());
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return new Int64Value(ToInt64());
                case TypeCode.String:
                    return new StringValue(ToString());
                case TypeCode.Object:
                case TypeCode.Decimal:
                case TypeCode.DateTime:
                    return new ObjectValue(GetValue());
                default:
                    return new Int32Value(ToInt32());
            }
        }

        public virtual long ToInt64()
        {
            object value = GetValue();
            if (value is ulong)
            {
                return (long)(ulong)value;
            }
            if (IsFloating(value))
            {
                return (long)Convert.ToDouble(value);
            }
            return Convert.ToInt64(value);
        }

        public virtual ulong ToUInt64()
        {
            object value = GetValue();
            if (value is ulong)
            {
                return (ulong)value;
            }
            if (IsFloating(value))
            {
                return (ulong)Convert.ToDouble(value);
            }
            return (ulong)ToInt64();
        }

        public virtual double ToDouble()
        {
            object value = GetValue();
            if (value is ulong)
            {
                return (ulong)value;
            }
            if (IsFloating(value))
            {
                return Convert.ToDouble(value);
            }
            return ToInt64();
        }

        public virtual float ToSingle()
        {
            object value = GetValue();
            if (value is ulong)
            {
                return (ulong)value;
            }
            if (IsFloating(value))
            {
                return (float)Convert.ToDouble(value);
            }
            return ToInt64();
        }

        /// <summary>
        /// A floating value is cast directly, so that it truncates toward zero as a cast does; an
        /// integer value keeps its low bits.
        /// </summary>
        public virtual int ToInt32()
        {
            return IsFloating(GetValue()) ? (int)ToDouble() : (int)ToInt64();
        }

        public virtual uint ToUInt32()
        {
            return IsFloating(GetValue()) ? (uint)ToDouble() : (uint)ToInt64();
        }

        public virtual short ToInt16()
        {
            return IsFloating(GetValue()) ? (short)ToDouble() : (short)ToInt64();
        }

        public virtual ushort ToUInt16()
        {
            return IsFloating(GetValue()) ? (ushort)ToDouble() : (ushort)ToInt64();
        }

        public virtual sbyte ToSByte()
        {
            return IsFloating(GetValue()) ? (sbyte)ToDouble() : (sbyte)ToInt64();
        }

        public virtual byte ToByte()
        {
            return IsFloating(GetValue()) ? (byte)ToDouble() : (byte)ToInt64();
        }

        public virtual char ToChar()
        {
            return IsFloating(GetValue()) ? (char)ToDouble() : (char)ToInt64();
        }

        public virtual bool ToBoolean()
        {
            return ToDouble() != 0;
        }

        public virtual IntPtr ToNativeInt()
        {
            if (IntPtr.Size == 4)
            {
                return new IntPtr(ToInt32());
            }
            return new IntPtr(ToInt64());
        }

        public virtual UIntPtr ToNativeUInt()
        {
            if (IntPtr.Size == 4)
            {
                return new UIntPtr(ToUInt32());
            }
            return new UIntPtr(ToUInt64());
        }

        /// <summary>
        /// The checked conversion of an integer entry. With isUnsigned the entry is read as
        /// unsigned, so -1 is out of range for every target type. Out of range throws
        /// OverflowException.
        /// </summary>
        public virtual object ConvertTo(Type type, bool isUnsigned)
        {
            decimal value = isUnsigned ? ToUInt64() : ToInt64();
            if (type == typeof(IntPtr))
            {
                return IntPtr.Size == 4 ? new IntPtr((int)value) : new IntPtr((long)value);
            }
            if (type == typeof(UIntPtr))
            {
                return IntPtr.Size == 4 ? new UIntPtr((uint)value) : new UIntPtr((ulong)value);
            }
            return Convert.ChangeType(value, type);
        }

        /// <summary>
        /// The held string, or null for a null reference.
        /// </summary>
        public override string ToString()
        {
            object value = GetValue();
            return value == null ? null : Convert.ToString(value);
        }

        private static bool IsFloating(object value)
        {
            return value is float || value is double;
        }
    }

    /// <summary>
    /// The form that an entry takes on the evaluation stack. Its stack form is a copy of itself,
    /// so that a later store into the slot it came from leaves the pushed entry as it was.
    /// </summary>
    private abstract class ConcreteValue : StackValue
    {
        public override TypeCode GetTypeCode()
        {
            return Type.GetTypeCode(GetClrType());
        }

        public override ConcreteValue AsReference()
        {
            return (ConcreteValue)Duplicate();
        }
    }
}
