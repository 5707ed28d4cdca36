/*
 * Runs an absolute difference and an integer power through Boxing interpreters instead of calling
 * them directly, and prints each result; both methods are static, so each Invoke passes null as
 * the instance.
 */
using System;
using System.Reflection;

/// <summary>
/// Interprets two methods of its own through Boxing and prints what each gives.
/// </summary>
public static class Program
{
    public static int Distance(int a, int b)
    {
        // Either argument order gives the same nonnegative result: (3, 10) and (10, 3) both give
        // 7.
        if (a < b)
            return b - a;
        return a - b;
    }

    public static int Power(int value, int exponent)
    {
        int result = 1;
        int remaining = exponent;
        // An exponent of zero or less skips the loop and gives 1; (3, 5) runs five times, giving
        // 3, 9, 27, 81 and then 243.
        while (remaining > 0)
        {
            result = result * value;
            remaining = remaining - 1;
        }
        return result;
    }

    public static void Main()
    {
        var flags = BindingFlags.Public | BindingFlags.Static;
        var distance = new Boxing(typeof(Program).GetMethod("Distance", flags));
        var power = new Boxing(typeof(Program).GetMethod("Power", flags));

        Console.WriteLine("Distance(3, 10) = " + distance.Invoke(null, new object[] { 3, 10 }));
        Console.WriteLine("Distance(10, 3) = " + distance.Invoke(null, new object[] { 10, 3 }));
        Console.WriteLine("Power(3, 5) = " + power.Invoke(null, new object[] { 3, 5 }));
    }
}
