using System;
using System.Collections.Generic;
#nullable enable
namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary>
    /// Abstract service provider ensures only one instance of a singleton is created.
    /// The default behavior is not thread-safe: it is for subclasses to decide locking.
    /// </summary>
    public abstract class ServiceProvider : IServiceProvider, IDisposable
    {
        /// <summary>
        /// Providers and Services hold registrations. DynamicServices caches provider results and
        /// is the only part cleared by ResetDynamicServices.
        /// </summary>
        Dictionary<Type, Func<IServiceProvider, object?>> Providers = new();
        Dictionary<Type, object?> Services = new();
        Dictionary<Type, object?> DynamicServices = new();

        /// <summary>
        /// Null registrations are allowed here. A null registered instance is returned as null and
        /// hides the parent's service.
        /// </summary>
        sealed class DelegatingServiceProvider : ServiceProvider
        {
            readonly IServiceProvider DelegatingProvider;

            protected override void ValidateRegistration<T>(T service, string name) { }

            public DelegatingServiceProvider(IServiceProvider serviceProvider)
            {
                DelegatingProvider = serviceProvider;
            }
            public override ServiceProvider Override<T>(T service)
            {
                Register(service);
                return this;
            }
            public override ServiceProvider Override<T>(Func<IServiceProvider, object?> provider)
            {
                Register<T>(provider);
                return this;
            }
            public override object? GetService(Type serviceType)
            {
                // Only this provider's own registrations are checked. If a local provider returns
                // null, base throws rather than falling back to the parent.
                if (Services.ContainsKey(serviceType) || Providers.ContainsKey(serviceType))
                    return base.GetService(serviceType);
                else
                    return DelegatingProvider.GetService(serviceType);
            }
        }

        protected virtual void ValidateRegistration<T>(T service, string name)
        {
            if (service is null)
                throw new ArgumentNullException(name);
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException if the type is already registered, so each type
        /// can be registered once.
        /// </summary>
        public void Register<T>(T service)
        {
            ValidateRegistration(service, nameof(service));
            Services.Add(typeof(T), service);
        }
        public void Register<T>(Func<IServiceProvider, object?> provider)
        {
            ValidateRegistration(provider, nameof(provider));
            Providers.Add(typeof(T), provider);
        }
        /// <summary>
        /// Lookup order is cached results, then registered instances, then providers.
        /// </summary>
        public virtual object? GetService(Type serviceType)
        {
            if (DynamicServices.TryGetValue(serviceType, out var service)
                || Services.TryGetValue(serviceType, out service))
            {
                return service;
            }
            if (Providers.TryGetValue(serviceType, out var provider))
            {
                // Do not throw errors from the provider to the caller: make the error more explicit
                try
                {
                    // Receives this provider, so dependencies resolve through any overrides first.
                    service = provider(this);
                }
                catch (Exception ex)
                {
                    DaemonLogger.Log.Trace("GetService(" + serviceType.Name + "): " + ex.GetType().Name);
                    // Any NotSupportedExceptions raised should not be wrapped and instead passed up to the caller
                    if (ex is NotSupportedException) throw;
                    // Thrown when provider fails to create the service
                    throw new NotSupportedException("Error providing service " + serviceType.Name, ex);
                }
                // A null result is not cached, so the provider runs again on the next request.
                if (service != null)
                {
                    DynamicServices.Add(serviceType, service);
                    DaemonLogger.Log.Trace("GetService(" + serviceType.Name + ") caching new " + service.GetType().Name);
                    return service;
                }
            }
            // An override that ends up here has no parent lookup, so the trace is written only for
            // other providers.
            if (this is not DelegatingServiceProvider)
            {
                DaemonLogger.Log.Trace("GetService(" + serviceType.Name + ") not available");
            }

            throw new NotSupportedException("No registered service or provider for " + serviceType.Name);
        }

        /// <summary>
        /// Registered instances stay. The next request for a cleared type runs its provider again.
        /// </summary>
        public void ResetDynamicServices()
        {
            foreach (var service in DynamicServices.Values)
            {
                if (service is IDisposable disposableService)
                {
                    disposableService.Dispose();
                }
            }
            DynamicServices.Clear();
        }

        /// <summary>
        /// Registered instances are disposed too, so this provider owns them. An override never
        /// disposes its parent's services.
        /// </summary>
        public void Dispose()
        {
            ResetDynamicServices();
            foreach (var service in Services.Values)
            {
                if (service is IDisposable disposableService)
                {
                    disposableService.Dispose();
                }
            }
            Services.Clear();
            Providers.Clear();
        }

        /// <summary>
        /// Returns a provider that overrides a service and falls back to this provider.
        /// Because this one can add new services, callers can always bubble up to the parent.
        /// This implementation will drop to GetService without looking up to the delegating provider.
        /// </summary>
        public virtual ServiceProvider Override<T>(T service) => new DelegatingServiceProvider(this).Override(service);
        /// <summary>
        /// The new provider returns itself from Override, so further overrides build up on it.
        /// </summary>
        public virtual ServiceProvider Override<T>(Func<IServiceProvider, object?> provider) => new DelegatingServiceProvider(this).Override<T>(provider);
    }
}
