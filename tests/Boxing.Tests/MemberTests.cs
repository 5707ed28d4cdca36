/*
 * Checks that Boxing matches direct reflection calls for string literals, boxing and unboxing,
 * constructors with out parameters, instance and virtual calls, nullable members, struct copies,
 * and instance and static fields. Most rows go through Interpreted.AssertSame, which runs each
 * method twice, once directly and once through Boxing. Holder's static fields therefore carry
 * values across both runs, so the test that changes a counter calls Interpreted.Invoke once
 * instead.
 */
using System;
using System.Text;
using System.Threading;
using Xunit;

public class MemberTests
{
    public class Holder
    {
        public static int Shared;
        /// <summary>
        /// StaticFieldByReference sets Counter to 41, and Increment updates it in place.
        /// </summary>
        public static int Counter;
        public int Value;

        public Holder()
        {
        }

        public Holder(out int created)
        {
            created = 7;
        }
    }

    public struct Pair
    {
        public int X;

        public Pair(int x)
        {
            X = x;
        }
    }

    private static string Literal() { return "literal"; }
    private static object BoxInt(int a) { return a; }
    private static int UnboxInt(object o) { return (int)o; }
    private static string Build(char c) { return new StringBuilder("ab").Append(c).ToString(); }
    private static Version NewVersion(int a, int b) { return new Version(a, b); }
    /// <summary>
    /// The constructor writes 7 through its out parameter, so the result is 7 only if the local is
    /// passed by reference.
    /// </summary>
    private static int OutConstructor() { int created; new Holder(out created); return created; }
    private static int Parse(string s) { int x; return int.TryParse(s, out x) ? x : -1; }
    private static int Length(string s) { return s.Length; }
    private static string Describe(object o) { return o.ToString(); }
    private static int Max(int a, int b) { return Math.Max(a, b); }
    private static bool HasValue(int? x) { return x.HasValue; }
    private static int Value(int? x) { return x.Value; }
    private static int ValueOrDefault(int? x) { return x.GetValueOrDefault(); }
    private static int ValueOrSeven(int? x) { return x.GetValueOrDefault(7); }
    private static int NullableLocal(int a) { int? x = a; return x.Value; }
    private static int InstanceField(int a) { var holder = new Holder(); holder.Value = a; return holder.Value; }
    /// <summary>
    /// The field is written and then read within one call, so both runs return a even though Shared
    /// keeps its value between them.
    /// </summary>
    private static int StaticField(int a) { Holder.Shared = a; return Holder.Shared; }
    private static int Increment() { return Interlocked.Increment(ref Holder.Counter); }
    private static int StructLocal(int a) { Pair s = new Pair(a); s.X = s.X * 3; return s.X; }
    /// <summary>
    /// Pair is a struct, so t is a copy, and zeroing t.X leaves s.X at a, which is 4 in the test
    /// row.
    /// </summary>
    private static int StructCopy(int a) { Pair s = new Pair(a); Pair t = s; t.X = 0; return s.X; }

    [Theory]
    [InlineData(nameof(Literal))]
    [InlineData(nameof(BoxInt), 5)]
    [InlineData(nameof(UnboxInt), 5)]
    [InlineData(nameof(Build), 'c')]
    [InlineData(nameof(NewVersion), 1, 2)]
    [InlineData(nameof(OutConstructor))]
    [InlineData(nameof(Parse), "42")]
    [InlineData(nameof(Parse), "x")]
    [InlineData(nameof(Length), "four")]
    [InlineData(nameof(Max), 3, 9)]
    [InlineData(nameof(NullableLocal), 6)]
    [InlineData(nameof(InstanceField), 8)]
    [InlineData(nameof(StaticField), 9)]
    [InlineData(nameof(StructLocal), 4)]
    [InlineData(nameof(StructCopy), 4)]
    public void StringsObjectsCallsAndFields(string name, params object[] arguments)
    {
        Interpreted.AssertSame(typeof(MemberTests), name, arguments);
    }

    [Fact]
    public void VirtualCall()
    {
        // Version overrides ToString, so the call must reach that override and give 1.2.
        Interpreted.AssertSame(typeof(MemberTests), nameof(Describe), new Version(1, 2));
    }

    [Theory]
    [InlineData(nameof(HasValue))]
    [InlineData(nameof(Value))]
    [InlineData(nameof(ValueOrDefault))]
    [InlineData(nameof(ValueOrSeven))]
    public void NullableMembers(string name)
    {
        Interpreted.AssertSame(typeof(MemberTests), name, 5);
        // With null, HasValue is false, Value throws InvalidOperationException, and the two
        // GetValueOrDefault forms give 0 and 7.
        Interpreted.AssertSame(typeof(MemberTests), name, new object[] { null });
    }

    [Fact]
    public void StaticFieldByReference()
    {
        Holder.Counter = 41;
        // AssertSame would run Increment twice, and each run would see a different Counter. A
        // single call lets the test check both the result and the field itself: 41 + 1 = 42.
        Assert.Equal(42, Interpreted.Invoke(typeof(MemberTests), nameof(Increment)));
        Assert.Equal(42, Holder.Counter);
    }
}
