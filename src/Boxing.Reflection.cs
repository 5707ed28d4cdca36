using System;
using System.Collections.Generic;
using System.Reflection;

public partial class Boxing
{
    /// <summary>
    ///     Wraps a raw value, or an existing stack entry, as a stack entry of the requested type
    /// </summary>
    /// <param name="value">The value to wrap</param>
    /// <param name="type">The type the value is meant to have</param>
    /// <returns>A stack entry holding the value</returns>
    private unsafe StackValue WrapValue(object value, Type type)
    {
        var stackValue = value as StackValue;

        // Enums are checked before the type-code switch because Type.GetTypeCode reports an enum
        // by its underlying integral code, which would turn it into a plain integer entry.
        if (type.IsEnum)
        {
            if (stackValue != null)
                value = stackValue.GetValue();
            // A raw integral value is converted into the enum type; a null value yields the enum's
            // default instance instead.
            if (value != null && !(value is Enum))
                value = Enum.ToObject(type, value);
            return new EnumAccessor(value != null ? (Enum)value : (Enum)Activator.CreateInstance(type));
        }

        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                return new BoolBox(stackValue != null ? stackValue.ToBoolean() : Convert.ToBoolean(value));
            case TypeCode.Char:
                return new CharValue(stackValue != null ? stackValue.ToChar() : Convert.ToChar(value));
            case TypeCode.SByte:
                return new SByteValue(stackValue != null ? stackValue.ToSByte() : Convert.ToSByte(value));
            case TypeCode.Byte:
                return new ByteValue(stackValue != null ? stackValue.ToByte() : Convert.ToByte(value));
            case TypeCode.Int16:
                return new Int16Value(stackValue != null ? stackValue.ToInt16() : Convert.ToInt16(value));
            case TypeCode.UInt16:
                return new UInt16Value(stackValue != null ? stackValue.ToUInt16() : Convert.ToUInt16(value));
            case TypeCode.Int32:
                return new Int32Value(stackValue != null ? stackValue.ToInt32() : Convert.ToInt32(value));
            case TypeCode.UInt32:
                return new UInt32Value(stackValue != null ? stackValue.ToUInt32() : Convert.ToUInt32(value));
            case TypeCode.Int64:
                return new Int64Value(stackValue != null ? stackValue.ToInt64() : Convert.ToInt64(value));
            case TypeCode.UInt64:
                return new UInt64Value(stackValue != null ? stackValue.ToUInt64() : Convert.ToUInt64(value));
            case TypeCode.Single:
                return new SingleValue(stackValue != null ? stackValue.ToSingle() : Convert.ToSingle(value));
            case TypeCode.Double:
                return new DoubleValue(stackValue != null ? stackValue.ToDouble() : Convert.ToDouble(value));
            case TypeCode.String:
                return new StringValue(stackValue != null ? stackValue.ToString() : (string)value);
        }

        // IntPtr and UIntPtr have TypeCode.Object, so they are not matched by the switch. They
        // must be tested before IsValueType, which is also true for them. A null value becomes
        // zero.
        if (type == typeof(IntPtr))
        {
            if (stackValue != null)
                return new IntPtrAccessor(stackValue.ToNativeInt());
            return new IntPtrAccessor(value == null ? IntPtr.Zero : (IntPtr)value);
        }
        if (type == typeof(UIntPtr))
        {
            if (stackValue != null)
                return new UIntPtrAccessor(stackValue.ToNativeUInt());
            return new UIntPtrAccessor(value == null ? UIntPtr.Zero : (UIntPtr)value);
        }
        // Any other struct becomes a handle, and a null value is replaced by the struct's default
        // instance.
        if (type.IsValueType)
        {
            if (stackValue != null)
                return new HandleValue(stackValue.GetValue());
            return new HandleValue(value ?? Activator.CreateInstance(type));
        }
        if (type.IsArray)
        {
            return new ArrayValue(stackValue != null ? (Array)stackValue.GetValue() : (Array)value);
        }
        // Pointer types are not value types, so they reach this branch. A null raw value becomes a
        // null pointer, reboxed with the requested pointer type.
        if (type.IsPointer)
        {
            if (stackValue != null)
                return new PointerValue(Pointer.Box(Pointer.Unbox(stackValue.GetValue()), type), type);

            var address = value == null ? UIntPtr.Zero : (UIntPtr)Pointer.Unbox(value);
            return new PointerValue(Pointer.Box((void*)address, type), type);
        }
        // Every remaining reference type, including null, lands here.
        return new ObjectValue(stackValue != null ? stackValue.GetValue() : value);
    }

    /// <summary>
    ///     Returns the string defined in the module by the specified metadata token
    /// </summary>
    /// <param name="token">The metadata token of the string</param>
    /// <returns>The resolved string</returns>
    private string LoadString(int token)
    {
        // One cache serves strings, types, methods and fields. Tokens of different kinds differ in
        // their top byte, so the keys do not collide. The lookup and the Add stay under one lock,
        // so two threads cannot both add the same token, which would make Add throw.
        lock (tokenCache)
        {
            object cached;
            if (tokenCache.TryGetValue(token, out cached))
                return (string)cached;
            var resolved = module.ResolveString(token);
            tokenCache.Add(token, resolved);
            return resolved;
        }
    }

    /// <summary>
    ///     Returns the type defined in the module by the specified metadata token
    /// </summary>
    /// <param name="token">The metadata token of the type</param>
    /// <returns>The resolved type</returns>
    private Type LoadType(int token)
    {
        lock (tokenCache)
        {
            object cached;
            if (tokenCache.TryGetValue(token, out cached))
                return (Type)cached;
            var resolved = module.ResolveType(token);
            tokenCache.Add(token, resolved);
            return resolved;
        }
    }

    private MethodBase LoadMethod(int token)
    {
        lock (tokenCache)
        {
            object cached;
            if (tokenCache.TryGetValue(token, out cached))
                return (MethodBase)cached;
            var resolved = module.ResolveMethod(token);
            tokenCache.Add(token, resolved);
            return resolved;
        }
    }

    private FieldInfo LoadField(int token)
    {
        lock (tokenCache)
        {
            object cached;
            if (tokenCache.TryGetValue(token, out cached))
                return (FieldInfo)cached;
            var resolved = module.ResolveField(token);
            tokenCache.Add(token, resolved);
            return resolved;
        }
    }

    /// <summary>
    ///     Pops the constructor arguments, invokes the constructor and writes back by-reference arguments
    /// </summary>
    /// <param name="constructor">The constructor to invoke</param>
    /// <returns>The new instance as a stack entry</returns>
    private StackValue InvokeConstructor(MethodBase constructor)
    {
        var parameters = constructor.GetParameters();
        var byRefArguments = new Dictionary<int, StackValue>();
        var arguments = new object[parameters.Length];

        // The last argument is on top of the stack, so arguments are popped from the last
        // parameter to the first.
        for (var i = parameters.Length - 1; i >= 0; i--)
        {
            var argument = PopValue();
            if (argument.IsByRef())
                byRefArguments[i] = argument;
            arguments[i] = WrapValue(argument, parameters[i].ParameterType).GetValue();
        }

        // MethodBase.Invoke writes ref and out results back into the arguments array. Those slots
        // are then copied into the original by-reference entries.
        var instance = ((ConstructorInfo)constructor).Invoke(arguments);

        foreach (var pair in byRefArguments)
            pair.Value.SetValue(arguments[pair.Key]);

        return WrapValue(instance, constructor.DeclaringType);
    }

    /// <summary>
    ///     Emulates a member of a Nullable of some type
    /// </summary>
    /// <param name="method">The member called, indicating Value, HasValue or GetValueOrDefault</param>
    /// <param name="instance">The value held by the nullable, or null</param>
    /// <param name="result">Receives the result of the member</param>
    /// <param name="arguments">The arguments of the call</param>
    /// <returns>True when the member belongs to a Nullable</returns>
    private bool HandleNullableMember(MethodBase method, object instance, ref object result, object[] arguments)
    {
        var declaringType = method.DeclaringType;
        if (declaringType == null)
            return false;
        if (!declaringType.IsGenericType)
            return false;
        if (declaringType.GetGenericTypeDefinition() != typeof(Nullable<>))
            return false;

        // A boxed nullable is either null or the underlying value, so a null instance means the
        // nullable has no value.
        if (string.Equals(method.Name, "get_HasValue", StringComparison.Ordinal))
        {
            result = instance != null;
            return true;
        }

        if (string.Equals(method.Name, "get_Value", StringComparison.Ordinal))
        {
            // This matches Nullable<T>.Value, which throws InvalidOperationException when there is
            // no value.
            if (instance == null)
                throw new InvalidOperationException();
            result = instance;
            return true;
        }

        // Any other Nullable member is still reported as handled, leaving result unchanged.
        if (!method.Name.Equals("GetValueOrDefault", StringComparison.Ordinal))
            return true;

        // With no value, the result is the argument of GetValueOrDefault(T), or else the default
        // instance of the underlying type, for example 0 for int?.
        if (instance == null)
            instance = arguments.Length > 0
                ? arguments[0]
                : Activator.CreateInstance(Nullable.GetUnderlyingType(method.DeclaringType));
        result = instance;
        return true;
    }
}
