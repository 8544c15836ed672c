using System.Reflection;

namespace SydeTor.Chat.Tests;

/// <summary>Implements an interface by routing every call to one handler; calls it does not answer return default.</summary>
public class Fake<T> : DispatchProxy where T : class
{
    private Func<string, object?[], object?> _handler = (_, _) => null;

    public static T Create(Func<string, object?[], object?> handler)
    {
        var proxy = Create<T, Fake<T>>();
        ((Fake<T>)(object)proxy)._handler = handler;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var result = _handler(targetMethod!.Name, args ?? []);
        if (result is not null || !targetMethod.ReturnType.IsValueType || targetMethod.ReturnType == typeof(void)) return result;
        return Activator.CreateInstance(targetMethod.ReturnType);
    }
}
