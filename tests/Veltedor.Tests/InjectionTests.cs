/*
 * Tests an injection container: transient, singleton and scoped lifespans, keyed registrations,
 * redirections from one type to another, fallback providers, NewObject building an object through
 * its constructor and injected members, and the adapter to the
 * Microsoft.Extensions.DependencyInjection keyed service provider. Counter gives every instance a
 * distinct Number, so Same and NotSame assertions tell apart reused and newly built instances.
 */
using Microsoft.Extensions.DependencyInjection;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Injecting.Adapters;

namespace Veltedor.Tests;

public class InjectionTests
{
    /// <summary>
    /// Each construction increments the shared static Created atomically and takes the new value as
    /// its Number.
    /// </summary>
    public class Counter
    {
        public static int Created;
        public int Number { get; } = Interlocked.Increment(ref Created);
    }

    /// <summary>
    /// In NewObject the optional name stays "default" when no unkeyed string can be found; the only
    /// string registered there sits under the key "label".
    /// </summary>
    public class Client(Counter counter, string name = "default")
    {
        public Counter Counter { get; } = counter;
        public string Name { get; } = name;

        /// <summary>
        /// Filled from the registration under the key "label", not from an unkeyed string.
        /// </summary>
        [Injection(Key = "label")]
        public string? Label { get; set; }

        public required Counter Required { get; init; }

        /// <summary>
        /// No Guid is ever registered, so this field shows that a non-required injected member
        /// keeps its initial value.
        /// </summary>
        [Injection]
        public Guid Missing = Guid.Empty;
    }

    /// <summary>
    /// Uri is never registered, so building this type fails on its required member.
    /// </summary>
    public class NeedsMissing
    {
        public required Uri Address { get; init; }
    }

    [Fact]
    public void LifespansGiveNewSharedAndScopedInstances()
    {
        var container = new InjectionContainer();
        container.AddTransient<Counter>();
        // Building the singleton Client asks for a Counter, which the transient registration
        // supplies.
        container.AddSingleton<Client>();

        Assert.NotSame(container.GetInjection(typeof(Counter)), container.GetInjection(typeof(Counter)));
        Assert.Same(container.GetInjection(typeof(Client)), container.GetInjection(typeof(Client)));

        // From here Counter resolves once per scope: the same instance within a scope, a new one
        // in a scope of its own.
        container.AddInjection(typeof(Counter), typeof(Counter), InjectionLifespan.Scoped);
        var scope = container.NewScope();
        // The child scope exists before anything is resolved in its parent, yet still gets the
        // instance the parent resolves later.
        var inner = scope.NewScope();
        var scoped = scope.GetInjection(typeof(Counter));
        Assert.Same(scoped, scope.GetInjection(typeof(Counter)));
        // A child scope sees its parent's scoped values; another scope builds its own.
        Assert.Same(scoped, inner.GetInjection(typeof(Counter)));
        Assert.NotSame(scoped, container.NewScope().GetInjection(typeof(Counter)));

        // What a scope asks for is built, called and followed through that scope.
        container.AddInjection(typeof(Client), typeof(Client), InjectionLifespan.Scoped, "scoped");
        // The factory resolves the unkeyed Counter through the provider it is handed, which is the
        // scope that asked, so it yields that scope's instance.
        container.AddTransient<Counter>((provider, _) => provider.GetInjection<Counter>()!, key: "made");
        container.AddRedirection<object, Counter>();
        var client = (Client)scope.GetInjection(typeof(Client), "scoped")!;
        // All four come from scope: the constructor argument, the required member, the keyed
        // factory and the redirection from object.
        Assert.Equal([scoped, scoped, scoped, scoped], new[] { client.Counter, client.Required, scope.GetInjection(typeof(Counter), "made"), scope.GetInjection(typeof(object)) });
    }

    [Fact]
    public void ConstantsRedirectionsRemovalAndFallbacks()
    {
        var container = new InjectionContainer();
        container.AddConstant("text", key: "label");
        // The unkeyed object is redirected to the string under key "label".
        container.AddRedirection<object, string>(toKey: "label");
        // The fallback answers only an unkeyed int, with 42; every other request gets null from
        // it.
        container.FallbackProviders.Add(IInjectionProvider.FromDelegate((type, key, _) => type == typeof(int) && key is null ? 42 : null));

        Assert.Equal("text", container.GetInjection(typeof(string), "label"));
        Assert.Equal("text", container.GetInjection(typeof(object)));
        // No unkeyed string is registered and the fallback answers null, so the result is null.
        Assert.Null(container.GetInjection(typeof(string)));
        Assert.Equal(42, container.GetInjection(typeof(int)));

        // Removal deletes the redirection for object: true the first time, false once nothing is
        // left, after which object resolves to null.
        Assert.True(container.RemoveInjection(typeof(object)));
        Assert.False(container.RemoveInjection(typeof(object)));
        Assert.Null(container.GetInjection(typeof(object)));
    }

    [Fact]
    public void NewObjectFillsConstructorAndMembers()
    {
        var container = new InjectionContainer();
        container.AddSingleton<Counter>();
        container.AddConstant("text", key: "label");

        var client = (Client)container.NewObject(typeof(Client));

        Assert.Same(container.GetInjection(typeof(Counter)), client.Counter);
        // Counter is a singleton, so the constructor argument and the required member are the same
        // instance.
        Assert.Same(client.Counter, client.Required);
        Assert.Equal("default", client.Name);
        Assert.Equal("text", client.Label);
        // An injected member that is not required keeps its value when nothing is found.
        Assert.Equal(Guid.Empty, client.Missing);

        // Explicit arguments are matched by type before the provider is asked.
        var counter = new Counter();
        // The given Counter and "given" fill the constructor's two parameters by type instead of
        // the container's values.
        var explicitClient = (Client)container.NewObject(typeof(Client), counter, "given");
        Assert.Same(counter, explicitClient.Counter);
        Assert.Equal("given", explicitClient.Name);
    }

    [Fact]
    public void NewObjectNamesAnUnresolvedRequiredMember()
    {
        // Assert.Throws checks the exact type, so NewObject throws a plain Exception whose message
        // names the member and its type.
        var error = Assert.Throws<Exception>(() => new InjectionContainer().NewObject(typeof(NeedsMissing)));
        Assert.Contains(nameof(NeedsMissing.Address), error.Message);
        Assert.Contains(nameof(Uri), error.Message);
    }

    [Fact]
    public void ServiceProviderAdapterResolvesThroughTheProvider()
    {
        var container = new InjectionContainer();
        container.AddConstant("keyed", key: 1);
        container.AddConstant("plain");
        var services = container.ToKeyedServiceProvider();

        Assert.Equal("plain", services.GetService<string>());
        Assert.Equal("keyed", services.GetRequiredKeyedService<string>(1));
        // A missing key gives null from GetKeyedService, while the required form throws a plain
        // Exception.
        Assert.Null(services.GetKeyedService<string>(2));
        Assert.Throws<Exception>(() => services.GetRequiredKeyedService<string>(2));
    }
}
