/*
 * Exposes an IInjectionProvider through the dependency-injection keyed service provider interface
 * and forwards each lookup, by type and optional key, to that provider.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Veltedor.Modules.Injecting.Adapters;

public class ServiceProviderAdapter(IInjectionProvider provider) : IKeyedServiceProvider
{
#region Fields

	private IInjectionProvider _provider = provider;

#endregion

#region Methods

	public object? GetService(Type serviceType)
	{
		return _provider.GetInjection(serviceType);
	}

	public object? GetKeyedService(Type serviceType, object? serviceKey)
	{
		return _provider.GetInjection(serviceType, serviceKey);
	}

	/// <summary>
	/// Required lookups go to RequireInjection instead of GetInjection, so that method decides how
	/// a missing service is reported.
	/// </summary>
	public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
	{
		return _provider.RequireInjection(serviceType, serviceKey);
	}

#endregion
}

public static class ServiceProviderAdapterExtensions
{
#region Methods

	public static IKeyedServiceProvider ToKeyedServiceProvider(this IInjectionProvider provider)
	{
		return new ServiceProviderAdapter(provider);
	}

#endregion
}
