/*
 * Registers the handlers for the IL conversion opcodes handled here: AddConversions gives each
 * integer target an unchecked form, a checked form and a checked-unsigned form, and float and
 * double get one form each. Every handler pops one entry and pushes the converted value's stack
 * form.
 */
using System;
using System.Reflection.Emit;

public partial class Boxing
{
    /// <summary>
    /// Called once, from the constructor; a second call would throw, because Dictionary.Add rejects
    /// an opcode that is already present.
    /// </summary>
    private void AddConversionHandlers()
    {
        AddConversions(OpCodes.Conv_I1, OpCodes.Conv_Ovf_I1, OpCodes.Conv_Ovf_I1_Un, typeof(sbyte));
        AddConversions(OpCodes.Conv_U1, OpCodes.Conv_Ovf_U1, OpCodes.Conv_Ovf_U1_Un, typeof(byte));
        AddConversions(OpCodes.Conv_I2, OpCodes.Conv_Ovf_I2, OpCodes.Conv_Ovf_I2_Un, typeof(short));
        AddConversions(OpCodes.Conv_U2, OpCodes.Conv_Ovf_U2, OpCodes.Conv_Ovf_U2_Un, typeof(ushort));
        AddConversions(OpCodes.Conv_I4, OpCodes.Conv_Ovf_I4, OpCodes.Conv_Ovf_I4_Un, typeof(int));
        AddConversions(OpCodes.Conv_U4, OpCodes.Conv_Ovf_U4, OpCodes.Conv_Ovf_U4_Un, typeof(uint));
        AddConversions(OpCodes.Conv_I8, OpCodes.Conv_Ovf_I8, OpCodes.Conv_Ovf_I8_Un, typeof(long));
        AddConversions(OpCodes.Conv_U8, OpCodes.Conv_Ovf_U8, OpCodes.Conv_Ovf_U8_Un, typeof(ulong));
        AddConversions(OpCodes.Conv_I, OpCodes.Conv_Ovf_I, OpCodes.Conv_Ovf_I_Un, typeof(IntPtr));
        AddConversions(OpCodes.Conv_U, OpCodes.Conv_Ovf_U, OpCodes.Conv_Ovf_U_Un, typeof(UIntPtr));
        handlers.Add(OpCodes.Conv_R4, operand => Push(WrapValue(PopValue(), typeof(float)).AsReference()));
        handlers.Add(OpCodes.Conv_R8, operand => Push(WrapValue(PopValue(), typeof(double)).AsReference()));
    }

    /// <summary>
    /// The unchecked form wraps through the entry's own conversion, which WrapValue picks by the
    /// target type. The checked forms go through ConvertTo, the .un form reading the source as
    /// unsigned.
    /// </summary>
    private void AddConversions(OpCode uncheckedForm, OpCode checkedForm, OpCode checkedUnsignedForm, Type type)
    {
        handlers.Add(uncheckedForm, operand => Push(WrapValue(PopValue(), type).AsReference()));
        // An out-of-range value throws OverflowException before anything is pushed: 300 converted
        // to byte fails inside Convert.ChangeType.
        handlers.Add(checkedForm, operand => Push(WrapValue(PopValue().ConvertTo(type, false), type).AsReference()));
        // An Int32Value of -1 reads here as 4294967295, so converting it to int throws, while
        // converting it to uint gives 4294967295.
        handlers.Add(checkedUnsignedForm, operand => Push(WrapValue(PopValue().ConvertTo(type, true), type).AsReference()));
    }
}
