/*
 * Records which objects depend on each (type, key) pair, as listed by their MemberInjector, and
 * pushes a new value into all of them. The optional filter decides, per pair and member, which
 * dependencies are tracked at registration.
 */
using System.Reflection;
using Veltedor.Modules.Injecting.Injectors;
using Veltedor.Modules.Utilities;

namespace Veltedor.Modules.Injecting.Utilities;

public class DependencyUpdater(Predicate<(Type Type, object? Key, MemberInfo Member)>? filter = null)
{
    private readonly MultiDictionary<(Type Type, object? Key), object> _dependencies = [];

    public void AddDependent(object dependent)
    {
        var injector = MemberInjector.Get(dependent.GetType());

        foreach (var (type, key, member) in injector.Dependencies)
        {
            if (filter is null || filter((type, key, member)))
                _dependencies.Add((type, key), dependent);
        }
    }

    public void RemoveDependent(object dependent)
    {
        var injector = MemberInjector.Get(dependent.GetType());

        foreach (var (type, key, _) in injector.Dependencies)
            _dependencies.Remove((type, key), dependent);
    }

    public void ClearDependents()
    {
        _dependencies.Clear();
    }

    public int UpdateDependency(Type type, object? key, object dependency)
    {
        // The pair must match exactly what the injector listed; a null key is not mapped to any
        // sentinel here.
        if (!_dependencies.TryGetValues((type, key), out var dependents))
            return 0;

        // Count enumerates every dependent, so each gets a TryUpdate call; only successful updates
        // are counted.
        return dependents
        .Select(dependent => (Dependent: dependent, Injector: MemberInjector.Get(dependent.GetType())))
        .Count(tuple => tuple.Injector.TryUpdate(tuple.Dependent, type, key, dependency));
    }
}
