using System;
using System.Reflection;
using Xunit;

/// <summary>
/// Runs a static method of a test class both directly and through Boxing, and asserts that both
/// give the same result, or throw the same type of exception.
/// </summary>
internal static class Interpreted
{
    public static object Invoke(Type type, string name, params object[] arguments)
    {
        return new Boxing(Find(type, name)).Invoke(null, arguments);
    }

    public static void AssertSame(Type type, string name, params object[] arguments)
    {
        var method = Find(type, name);
        var expected = Outcome(() => method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, (object[])arguments.Clone(), null));
        var actual = Outcome(() => new Boxing(method).Invoke(null, arguments));
        Assert.Equal(expected, actual);
    }

    private static MethodInfo Find(Type type, string name)
    {
        return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    }

    private static object Outcome(Func<object> call)
    {
        try
        {
            return call();
        }
        catch (Exception exception)
        {
            return exception.GetType();
        }
    }
}
