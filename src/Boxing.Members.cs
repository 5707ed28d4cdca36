using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

public partial class Boxing
{
    private void AddMemberHandlers()
    {
        handlers.Add(OpCodes.Ldstr, operand => Push(new StringValue(LoadString((int)operand))));
        handlers.Add(OpCodes.Box, operand => Push(new ObjectValue(WrapValue(PopValue(), LoadType((int)operand)).GetValue())));
        handlers.Add(OpCodes.Unbox_Any, operand => Push(WrapValue(PopValue(), LoadType((int)operand)).AsReference()));
        handlers.Add(OpCodes.Newobj, operand => Push(InvokeConstructor(LoadMethod((int)operand)).AsReference()));
        handlers.Add(OpCodes.Call, operand => CallMethod(LoadMethod((int)operand)));
        handlers.Add(OpCodes.Callvirt, operand => CallMethod(LoadMethod((int)operand)));

        handlers.Add(OpCodes.Ldfld, operand => LoadFieldValue(LoadField((int)operand), PopValue().GetValue()));
        handlers.Add(OpCodes.Ldsfld, operand => LoadFieldValue(LoadField((int)operand), null));
        handlers.Add(OpCodes.Stfld, operand => StoreField(LoadField((int)operand)));
        handlers.Add(OpCodes.Stsfld, operand =>
        {
            var field = LoadField((int)operand);
            field.SetValue(null, WrapValue(PopValue(), field.FieldType).GetValue());
        });
        handlers.Add(OpCodes.Ldflda, operand => Push(new FieldBox(LoadField((int)operand), PopValue().GetValue())));
        handlers.Add(OpCodes.Ldsflda, operand => Push(new FieldBox(LoadField((int)operand), null)));

        handlers.Add(OpCodes.Ldloca, operand => Push(new OperandReference(localSlots[operand])));
        handlers.Add(OpCodes.Ldloca_S, operand => Push(new OperandReference(localSlots[operand])));
        handlers.Add(OpCodes.Ldarga, operand => Push(new OperandReference(argumentSlots[operand])));
        handlers.Add(OpCodes.Ldarga_S, operand => Push(new OperandReference(argumentSlots[operand])));
    }

    /// <summary>
    /// Calls a method with the arguments on the stack, the instance below them, and pushes its
    /// result. A member of Nullable goes to HandleNullableMember first; any other is invoked by
    /// reflection, and its ref and out arguments are written back as InvokeConstructor does. A
    /// struct's constructor is called on an address: the value is built and stored through it.
    /// </summary>
    private void CallMethod(MethodBase method)
    {
        if (method.IsConstructor && method.DeclaringType.IsValueType)
        {
            var value = InvokeConstructor(method);
            PopValue().SetValue(value.GetValue());
            return;
        }

        var parameters = method.GetParameters();
        var byRefArguments = new Dictionary<int, StackValue>();
        var arguments = new object[parameters.Length];
        for (var i = parameters.Length - 1; i >= 0; i--)
        {
            var argument = PopValue();
            if (argument.IsByRef())
                byRefArguments[i] = argument;
            arguments[i] = WrapValue(argument, parameters[i].ParameterType).GetValue();
        }
        var instance = method.IsStatic ? null : PopValue().GetValue();

        object result = null;
        if (!HandleNullableMember(method, instance, ref result, arguments))
            result = method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments, null);

        foreach (var pair in byRefArguments)
            pair.Value.SetValue(arguments[pair.Key]);

        var methodInfo = method as MethodInfo;
        if (methodInfo != null && methodInfo.ReturnType != typeof(void))
            Push(WrapValue(result, methodInfo.ReturnType).AsReference());
    }

    private void LoadFieldValue(FieldInfo field, object target)
    {
        Push(WrapValue(field.GetValue(target), field.FieldType).AsReference());
    }

    /// <summary>
    /// A struct is changed in a copy that is then stored back through the reference, so that
    /// another copy of the same struct keeps its value.
    /// </summary>
    private void StoreField(FieldInfo field)
    {
        var value = WrapValue(PopValue(), field.FieldType).GetValue();
        var target = PopValue();
        var instance = RuntimeHelpers.GetObjectValue(target.GetValue());
        field.SetValue(instance, value);
        if (target.IsByRef())
            target.SetValue(instance);
    }
}
