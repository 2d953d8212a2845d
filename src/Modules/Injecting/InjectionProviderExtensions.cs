using System.Reflection;
using Veltedor.Modules.Injecting.Injectors;

namespace Veltedor.Modules.Injecting;

/// <summary>
/// Typed lookups and object construction on top of any <see cref="IInjectionProvider"/>.
/// </summary>
public static class InjectionProviderExtensions
{
    public static TInjection? GetInjection<TInjection>(this IInjectionProvider provider, object? key = null)
        => (TInjection?)provider.GetInjection(typeof(TInjection), key);

    /// <summary>
    /// Throws when the provider has nothing for the type and key.
    /// </summary>
    public static object RequireInjection(this IInjectionProvider provider, Type type, object? key = null)
        => provider.GetInjection(type, key)
           ?? throw new Exception($"Cannot find required injection \"{type}\"" + (key is null ? "." : $" with key \"{key}\"."));

    public static TInjection RequireInjection<TInjection>(this IInjectionProvider provider, object? key = null)
        => (TInjection)provider.RequireInjection(typeof(TInjection), key);

    /// <summary>
    /// Creates an instance through its public constructor, whose parameters are taken from the explicit
    /// arguments when one matches by type and from the provider otherwise, then injects its members.
    /// </summary>
    public static object NewObject(this IInjectionProvider provider, Type type, params object[] arguments)
    {
        var constructor = GetConstructor(type);
        var instance = constructor.Invoke(ResolveArguments(provider, constructor, null, arguments));
        MemberInjector.Get(type).Inject(instance, provider);
        return instance;
    }

    /// <summary>
    /// Fills an instance made without its constructor: the constructor runs on the instance, so field
    /// initializers and constructor code take effect, then its members are injected.
    /// </summary>
    public static object NewObject(this IInjectionProvider provider, object instance)
    {
        var type = instance.GetType();
        var constructor = GetConstructor(type);
        constructor.Invoke(instance, ResolveArguments(provider, constructor, instance, []));
        MemberInjector.Get(type).Inject(instance, provider);
        return instance;
    }

    /// <summary>
    /// Public constructors are preferred; among them the one with the most parameters.
    /// </summary>
    private static ConstructorInfo GetConstructor(Type type)
        => type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
               .OrderByDescending(constructor => constructor.IsPublic)
               .ThenByDescending(constructor => constructor.GetParameters().Length)
               .FirstOrDefault()
           ?? throw new Exception($"Type \"{type}\" has no constructor to create an instance with.");

    private static object?[] ResolveArguments(IInjectionProvider provider, ConstructorInfo constructor, object? instance, object[] arguments)
    {
        var unused = arguments.ToList();
        return constructor.GetParameters().Select(parameter =>
        {
            var argument = unused.FirstOrDefault(parameter.ParameterType.IsInstanceOfType);
            if (argument is not null)
            {
                unused.Remove(argument);
                return argument;
            }

            var attribute = parameter.GetCustomAttribute<InjectionAttribute>();
            return provider.GetInjection(attribute?.Type ?? parameter.ParameterType, attribute?.Key, new InjectionRequester(instance, parameter))
                   ?? (parameter.HasDefaultValue
                       ? parameter.DefaultValue
                       : throw new Exception($"Cannot inject parameter \"{parameter.Name}\" of type \"{parameter.ParameterType}\" into the constructor of \"{constructor.DeclaringType}\"."));
        }).ToArray();
    }
}
