using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Injecting.Injectors;

/// <summary>
/// Injects the members of one type: fields and properties marked with an <see cref="InjectionAttribute"/>,
/// and C# required members. One injector is built per type and cached.
/// </summary>
public class MemberInjector
{
    private static readonly ConcurrentDictionary<Type, MemberInjector> Injectors = new();

    public static MemberInjector Get(Type type) => Injectors.GetOrAdd(type, target => new MemberInjector(target));

    private readonly (Type Type, object? Key, MemberInfo Member, bool IsRequired)[] _members;

    private MemberInjector(Type type)
    {
        var members = new List<(Type, object?, MemberInfo, bool)>();
        // Each level of the hierarchy is walked on its own, so private members of base types are
        // found too.
        for (var level = type; level is not null; level = level.BaseType)
        {
            foreach (var member in level.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var memberType = member switch
                {
                    FieldInfo { IsInitOnly: false } field => field.FieldType,
                    PropertyInfo { CanWrite: true } property => property.PropertyType,
                    _ => null
                };
                if (memberType is null) continue;

                var attribute = member.GetCustomAttribute<InjectionAttribute>(true);
                var isRequired = member.IsDefined(typeof(RequiredMemberAttribute), true);
                if (attribute is null && !isRequired) continue;

                members.Add((attribute?.Type ?? memberType, attribute?.Key, member, isRequired || attribute!.IsRequired));
            }
        }
        _members = members.ToArray();
    }

    /// <summary>
    /// Every injected member with the type and key it is injected by.
    /// </summary>
    public IEnumerable<(Type Type, object? Key, MemberInfo Member)> Dependencies
        => _members.Select(member => (member.Type, member.Key, member.Member));

    /// <summary>
    /// Fills every injected member from the provider. A member the provider has no value for keeps its
    /// value, unless it is required.
    /// </summary>
    public void Inject(object instance, IInjectionProvider provider)
    {
        foreach (var (type, key, member, isRequired) in _members)
        {
            var value = provider.GetInjection(type, key, new InjectionRequester(instance, null, member));
            if (value is null)
            {
                if (isRequired)
                    throw new Exception($"Cannot inject required member \"{member.Name}\" of type \"{type}\" into \"{member.DeclaringType}\".");
                continue;
            }
            SetValue(instance, member, value);
        }
    }

    /// <summary>
    /// Sets the members injected by this type and key to the value; true when any member was set.
    /// </summary>
    public bool TryUpdate(object instance, Type type, object? key, object? value)
    {
        var updated = false;
        foreach (var member in _members)
        {
            if (member.Type != type || !Equals(member.Key, key)) continue;
            SetValue(instance, member.Member, value);
            updated = true;
        }
        return updated;
    }

    private static void SetValue(object instance, MemberInfo member, object? value)
    {
        if (member is FieldInfo field) field.SetValue(instance, value);
        else ((PropertyInfo)member).SetValue(instance, value);
    }
}
