/*
 * Compares Boxing with direct reflection calls, through Interpreted.AssertSame, for integer and
 * floating arithmetic, bitwise operations, shifts, comparisons and reference equality. Each static
 * method performs one operation, and the theory rows pick operands that wrap, overflow, divide by
 * zero, or hit sign and shift-count rules. Two facts call Interpreted.Invoke alone: one checks a
 * post-decrement result, and the other expects Add to fail with a message naming add.
 */
using System;
using Xunit;

public class CoreTests
{
    private static int SubtractInt(int a, int b) { return a - b; }
    /// <summary>
    /// With operands 5 and long.MinValue the difference passes long.MaxValue and wraps to
    /// long.MinValue + 5.
    /// </summary>
    private static long SubtractLong(long a, long b) { return a - b; }
    private static float SubtractFloat(float a, float b) { return a - b; }
    private static double SubtractDouble(double a, double b) { return a - b; }
    /// <summary>
    /// int.MinValue - 1 throws OverflowException here, and both runs must throw it.
    /// </summary>
    private static int SubtractChecked(int a, int b) { return checked(a - b); }
    /// <summary>
    /// 1u - 2u wraps to 4294967295, while SubtractUIntChecked throws OverflowException for the same
    /// operands.
    /// </summary>
    private static uint SubtractUInt(uint a, uint b) { return a - b; }
    private static uint SubtractUIntChecked(uint a, uint b) { return checked(a - b); }
    /// <summary>
    /// 65536 * 65537 is 2^32 + 65536, and the unchecked product keeps the low 32 bits, 65536.
    /// </summary>
    private static int MultiplyInt(int a, int b) { return a * b; }
    private static long MultiplyLong(long a, long b) { return a * b; }
    private static float MultiplyFloat(float a, float b) { return a * b; }
    private static double MultiplyDouble(double a, double b) { return a * b; }
    private static int MultiplyChecked(int a, int b) { return checked(a * b); }
    /// <summary>
    /// Division truncates toward zero, so -7 / 2 is -3. The row with divisor 0 expects
    /// DivideByZeroException from both runs.
    /// </summary>
    private static int DivideInt(int a, int b) { return a / b; }
    /// <summary>
    /// 4294967289u has the bit pattern of -7. Unsigned division by 2 gives 2147483644, whereas
    /// signed division would give -3.
    /// </summary>
    private static uint DivideUInt(uint a, uint b) { return a / b; }
    /// <summary>
    /// The remainder takes the sign of the dividend, so -7 % 2 is -1.
    /// </summary>
    private static int RemainderInt(int a, int b) { return a % b; }
    private static int AndInt(int a, int b) { return a & b; }
    private static long OrLong(long a, long b) { return a | b; }
    private static int XorInt(int a, int b) { return a ^ b; }
    private static long NotLong(long a) { return ~a; }
    private static int NegateInt(int a) { return -a; }
    /// <summary>
    /// Only the low 5 bits of an int shift count are used, so a count of 33 acts as 1 and 3
    /// &lt;&lt; 33 is 6.
    /// </summary>
    private static int ShiftLeftInt(int a, int n) { return a << n; }
    /// <summary>
    /// -8 &gt;&gt; 1 keeps the sign and gives -4. ShiftRightUInt shifts in a zero instead, so
    /// 0xFFFFFFF8u &gt;&gt; 1 is 0x7FFFFFFC.
    /// </summary>
    private static int ShiftRightInt(int a, int n) { return a >> n; }
    private static uint ShiftRightUInt(uint a, int n) { return a >> n; }
    private static int LessInt(int a, int b) { if (a < b) return 1; return 0; }
    private static int LessOrEqualLong(long a, long b) { if (a <= b) return 1; return 0; }
    private static int EqualDouble(double a, double b) { if (a == b) return 1; return 0; }
    private static int NotEqualInt(int a, int b) { if (a != b) return 1; return 0; }
    private static bool IsNull(object o) { return o == null; }
    private static bool IsNotNull(object o) { return o != null; }
    private static bool SameObject(object a, object b) { return a == b; }
    /// <summary>
    /// With a = 10, j takes i's value of 10 before the decrement and i becomes 9, so the result is
    /// 1. A result of 0 would mean j took the decremented value.
    /// </summary>
    private static int PostDecrement(int a) { int i = a; int j = i--; return j - i; }
    private static int Add(int a, int b) { return a + b; }

    [Theory]
    [InlineData(nameof(SubtractInt), 5, 7)]
    [InlineData(nameof(SubtractLong), 5L, long.MinValue)]
    [InlineData(nameof(SubtractFloat), 1.5f, 0.25f)]
    [InlineData(nameof(SubtractDouble), 1.5, 0.1)]
    [InlineData(nameof(SubtractChecked), int.MinValue, 1)]
    [InlineData(nameof(SubtractUInt), 1u, 2u)]
    [InlineData(nameof(SubtractUIntChecked), 1u, 2u)]
    [InlineData(nameof(MultiplyInt), 65536, 65537)]
    [InlineData(nameof(MultiplyLong), -3L, 1L << 40)]
    [InlineData(nameof(MultiplyFloat), 1.5f, 3.25f)]
    [InlineData(nameof(MultiplyDouble), 1.1, 3.3)]
    [InlineData(nameof(MultiplyChecked), 65536, 65536)]
    [InlineData(nameof(DivideInt), -7, 2)]
    [InlineData(nameof(DivideInt), 1, 0)]
    [InlineData(nameof(DivideUInt), 4294967289u, 2u)]
    [InlineData(nameof(RemainderInt), -7, 2)]
    [InlineData(nameof(AndInt), 12, 10)]
    [InlineData(nameof(OrLong), 1L << 40, 3L)]
    [InlineData(nameof(XorInt), 12, 10)]
    [InlineData(nameof(NotLong), 5L)]
    [InlineData(nameof(NegateInt), 5)]
    [InlineData(nameof(ShiftLeftInt), 3, 33)]
    [InlineData(nameof(ShiftRightInt), -8, 1)]
    [InlineData(nameof(ShiftRightUInt), 0xFFFFFFF8u, 1)]
    public void Arithmetic(string name, params object[] arguments)
    {
        Interpreted.AssertSame(typeof(CoreTests), name, arguments);
    }

    [Theory]
    [InlineData(nameof(LessInt), 1, 2)]
    [InlineData(nameof(LessInt), 2, 1)]
    [InlineData(nameof(LessOrEqualLong), 2L, 2L)]
    [InlineData(nameof(LessOrEqualLong), 3L, 2L)]
    [InlineData(nameof(EqualDouble), 0.5, 0.5)]
    [InlineData(nameof(EqualDouble), 0.5, 0.25)]
    [InlineData(nameof(NotEqualInt), 4, 4)]
    [InlineData(nameof(NotEqualInt), 4, 5)]
    public void Comparisons(string name, params object[] arguments)
    {
        Interpreted.AssertSame(typeof(CoreTests), name, arguments);
    }

    [Fact]
    public void ReferenceComparisons()
    {
        var shared = new object();
        // The parameters are object, so == compares references: the same instance gives true and a
        // second new object() gives false.
        Interpreted.AssertSame(typeof(CoreTests), nameof(SameObject), shared, shared);
        Interpreted.AssertSame(typeof(CoreTests), nameof(SameObject), shared, new object());
        // The one-element array makes null the argument, since a bare null would be taken as the
        // params array.
        Interpreted.AssertSame(typeof(CoreTests), nameof(IsNull), new object[] { null });
        Interpreted.AssertSame(typeof(CoreTests), nameof(IsNull), new object());
        Interpreted.AssertSame(typeof(CoreTests), nameof(IsNotNull), new object[] { null });
        Interpreted.AssertSame(typeof(CoreTests), nameof(IsNotNull), "x");
    }

    [Fact]
    public void PushedLocalKeepsItsValue()
    {
        Assert.Equal(1, Interpreted.Invoke(typeof(CoreTests), nameof(PostDecrement), 10));
    }

    [Fact]
    public void UnsupportedOpcodeIsNamed()
    {
        // Add appears in no Arithmetic row. The test requires Boxing to throw
        // NotSupportedException with a message containing add.
        var exception = Assert.Throws<NotSupportedException>(() => Interpreted.Invoke(typeof(CoreTests), nameof(Add), 1, 2));
        Assert.Contains("add", exception.Message);
    }
}
