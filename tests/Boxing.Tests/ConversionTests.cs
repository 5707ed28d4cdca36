/*
 * Checks that Boxing reproduces C# conversions for every primitive, enum, pointer, struct, array
 * and reference kind. Each small static method performs one copy or conversion. The theories pass
 * a method's name and boxed arguments to Interpreted.AssertSame, which runs the method by
 * reflection and through Boxing and requires equal results or the same exception type. Pointer
 * arguments are wrapped with Pointer.Box and checked by address in a separate fact.
 */
using System;
using System.Reflection;
using Xunit;

/// <summary>
/// unsafe is needed for the int* parameters of CopyPointer and PointerMinusOne and for the fixed
/// block in Pointers.
/// </summary>
public unsafe class ConversionTests
{
    public enum Color { Red, Green, Blue }

    public struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Each Copy method stores its argument in a local and returns it, so one call covers passing a
    /// value in, storing and loading it, and returning it for that one type.
    /// </summary>
    private static bool CopyBool(bool v) { bool l = v; return l; }
    private static char CopyChar(char v) { char l = v; return l; }
    private static sbyte CopySByte(sbyte v) { sbyte l = v; return l; }
    private static byte CopyByte(byte v) { byte l = v; return l; }
    private static short CopyShort(short v) { short l = v; return l; }
    private static ushort CopyUShort(ushort v) { ushort l = v; return l; }
    private static int CopyInt(int v) { int l = v; return l; }
    private static uint CopyUInt(uint v) { uint l = v; return l; }
    private static long CopyLong(long v) { long l = v; return l; }
    private static ulong CopyULong(ulong v) { ulong l = v; return l; }
    private static float CopyFloat(float v) { float l = v; return l; }
    private static double CopyDouble(double v) { double l = v; return l; }
    private static string CopyString(string v) { string l = v; return l; }
    private static Color CopyEnum(Color v) { Color l = v; return l; }
    private static IntPtr CopyIntPtr(IntPtr v) { IntPtr l = v; return l; }
    private static UIntPtr CopyUIntPtr(UIntPtr v) { UIntPtr l = v; return l; }
    private static Point CopyStruct(Point v) { Point l = v; return l; }
    private static int[] CopyArray(int[] v) { int[] l = v; return l; }
    private static Version CopyObject(Version v) { Version l = v; return l; }
    private static int* CopyPointer(int* v) { int* l = v; return l; }
    /// <summary>
    /// Pointer arithmetic on int* moves by sizeof(int), so the result is 4 bytes below p, not 1.
    /// </summary>
    private static int* PointerMinusOne(int* p) { return p - 1; }

    /// <summary>
    /// b - 1 is computed as an int, so for 0 it is -1, and the cast keeps the low 8 bits, giving
    /// 255.
    /// </summary>
    private static byte ByteMinusOne(byte b) { return (byte)(b - 1); }
    /// <summary>
    /// The cast keeps the low 8 bits, so 0x1_0141 gives 0x41, which is 65, and -1 stays -1. ToShort
    /// and ToChar keep the low 16 bits, 0x0141, which is 321.
    /// </summary>
    private static sbyte ToSByte(int a) { return (sbyte)a; }
    private static short ToShort(int a) { return (short)a; }
    private static ushort ToUShort(int a) { return (ushort)a; }
    private static char ToChar(int a) { return (char)a; }
    private static long ToLong(int a) { return a; }
    /// <summary>
    /// The int is cast to uint before widening, so -1 becomes 4294967295 rather than
    /// ulong.MaxValue.
    /// </summary>
    private static ulong ToULong(int a) { return (uint)a; }
    private static uint LongToUInt(long l) { return (uint)l; }
    /// <summary>
    /// 16777217 is 2^24 + 1, which float cannot hold, so it rounds to 16777216. In the same way,
    /// LongToDouble turns long.MaxValue into 2^63.
    /// </summary>
    private static float ToFloat(int a) { return a; }
    private static double LongToDouble(long l) { return l; }
    /// <summary>
    /// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    private static int DoubleToInt(double d) { return (int)d; }
    private static nint ToNativeInt(int a) { return a; }
    private static nuint ToNativeUInt(uint u) { return u; }
    /// <summary>
    /// Out-of-range values throw OverflowException instead of wrapping: 200 passes, while 256 and
    /// -1 throw.
    /// </summary>
    private static byte CheckedByte(int a) { return checked((byte)a); }
    private static byte CheckedByteFromUInt(uint u) { return checked((byte)u); }
    private static uint CheckedUInt(int a) { return checked((uint)a); }
    /// <summary>
    /// 1e10 is above int.MaxValue, so the checked cast throws.
    /// </summary>
    private static int CheckedDoubleToInt(double d) { return checked((int)d); }
    /// <summary>
    /// b is widened to int before the comparison, so 200 &lt; 300 gives 1 and 200 &lt; 100 gives 0.
    /// </summary>
    private static int ByteBelowInt(byte b, int a) { if (b < a) return 1; return 0; }
    private static int IsGreen(Color c) { if (c == Color.Green) return 1; return 0; }
    private static int FromBool(bool b) { if (b) return 1; return 0; }

    /// <summary>
    /// Each row pairs a method name with a value near an edge of its range where the kind has one,
    /// such as uint.MaxValue, long.MinValue or a negative signed value.
    /// </summary>
    public static TheoryData<string, object> Kinds = new TheoryData<string, object>
    {
        { nameof(CopyBool), true },
        { nameof(CopyChar), 'x' },
        { nameof(CopySByte), (sbyte)-5 },
        { nameof(CopyByte), (byte)200 },
        { nameof(CopyShort), (short)-300 },
        { nameof(CopyUShort), (ushort)60000 },
        { nameof(CopyInt), -7 },
        { nameof(CopyUInt), uint.MaxValue },
        { nameof(CopyLong), long.MinValue },
        { nameof(CopyULong), ulong.MaxValue },
        { nameof(CopyFloat), 1.25f },
        { nameof(CopyDouble), -2.5 },
        { nameof(CopyString), "text" },
        { nameof(CopyEnum), Color.Blue },
        { nameof(CopyIntPtr), new IntPtr(-9) },
        { nameof(CopyUIntPtr), new UIntPtr(9) },
        { nameof(CopyStruct), new Point { X = 1, Y = 2 } },
        { nameof(CopyArray), new[] { 1, 2 } },
        { nameof(CopyObject), new Version(1, 2) },
    };

    [Theory]
    [MemberData(nameof(Kinds))]
    public void EveryKindPassesThroughArgumentLocalAndResult(string name, object value)
    {
        Interpreted.AssertSame(typeof(ConversionTests), name, value);
        // The array holds one null. Reflection passes that null to reference parameters and a
        // zero-initialized value to value-type parameters, and Boxing must match. A bare null
        // would be taken as the params array itself.
        Interpreted.AssertSame(typeof(ConversionTests), name, new object[] { null });
    }

    [Fact]
    public void Pointers()
    {
        var values = new int[2];
        // fixed pins the array so the address stays valid during both calls. Starting at the
        // second element keeps second - 1 inside the array.
        fixed (int* second = &values[1])
        {
            var copy = Interpreted.Invoke(typeof(ConversionTests), nameof(CopyPointer), Pointer.Box(second, typeof(int*)));
            // Pointer.Unbox returns void*, which is cast to IntPtr so Assert.Equal can compare the
            // addresses.
            Assert.Equal((IntPtr)second, (IntPtr)Pointer.Unbox(copy));
            var lower = Interpreted.Invoke(typeof(ConversionTests), nameof(PointerMinusOne), Pointer.Box(second, typeof(int*)));
            Assert.Equal((IntPtr)(second - 1), (IntPtr)Pointer.Unbox(lower));
        }
    }

    [Theory]
    [InlineData(nameof(ByteMinusOne), (byte)0)]
    [InlineData(nameof(ToSByte), 0x1_0141)]
    [InlineData(nameof(ToSByte), -1)]
    [InlineData(nameof(ToShort), 0x1_0141)]
    [InlineData(nameof(ToUShort), -1)]
    [InlineData(nameof(ToChar), 0x1_0141)]
    [InlineData(nameof(ToLong), -1)]
    [InlineData(nameof(ToULong), -1)]
    [InlineData(nameof(LongToUInt), -1L)]
    [InlineData(nameof(ToFloat), 16777217)]
    [InlineData(nameof(LongToDouble), long.MaxValue)]
    [InlineData(nameof(DoubleToInt), 2.9)]
    [InlineData(nameof(DoubleToInt), -2.9)]
    [InlineData(nameof(ToNativeInt), -1)]
    [InlineData(nameof(ToNativeUInt), uint.MaxValue)]
    public void UncheckedConversions(string name, params object[] arguments)
    {
        Interpreted.AssertSame(typeof(ConversionTests), name, arguments);
    }

    /// <summary>
    /// Rows that overflow pass when both runs throw OverflowException, because AssertSame compares
    /// exception types.
    /// </summary>
    [Theory]
    [InlineData(nameof(CheckedByte), 200)]
    [InlineData(nameof(CheckedByte), 256)]
    [InlineData(nameof(CheckedByte), -1)]
    [InlineData(nameof(CheckedByteFromUInt), 300u)]
    [InlineData(nameof(CheckedUInt), -1)]
    [InlineData(nameof(CheckedDoubleToInt), 1e10)]
    public void CheckedConversions(string name, params object[] arguments)
    {
        Interpreted.AssertSame(typeof(ConversionTests), name, arguments);
    }

    [Theory]
    [InlineData(nameof(ByteBelowInt), (byte)200, 300)]
    [InlineData(nameof(ByteBelowInt), (byte)200, 100)]
    [InlineData(nameof(IsGreen), Color.Green)]
    [InlineData(nameof(IsGreen), Color.Blue)]
    [InlineData(nameof(FromBool), true)]
    [InlineData(nameof(FromBool), false)]
    public void NarrowKindsOnTheStack(string name, params object[] arguments)
    {
        Interpreted.AssertSame(typeof(ConversionTests), name, arguments);
    }
}
