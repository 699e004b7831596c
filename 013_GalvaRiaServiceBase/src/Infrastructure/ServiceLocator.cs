/*
 * Holds one process-wide IServiceProvider so static code can resolve services. GetService throws
 * when no provider is set or the type is not registered. TryGetService and TryGetServiceProvider
 * return null in those cases instead. SetServiceProvider must run before any GetService call and
 * can be called again to replace the provider.
 */
namespace GalvaRia.ServiceBase.Infrastructure
{
    public static class ServiceLocator
    {
        private static IServiceProvider? _serviceProvider;

        public static bool IsConfigured => _serviceProvider != null;

        public static void SetServiceProvider(IServiceProvider serviceProvider)
        {
            // Null is rejected, so once configured the locator cannot be reset to unconfigured.
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public static IServiceProvider? TryGetServiceProvider()
        {
            return _serviceProvider;
        }

        public static T GetService<T>() where T : class
        {
            // The "is not T" test covers both an unregistered type, where the provider returns
            // null, and a result of another type.
            if (GetRequiredServiceProvider().GetService(typeof(T)) is not T service)
            {
                throw new InvalidOperationException($"Service not registered: {typeof(T).FullName}");
            }

            return service;
        }

        private static IServiceProvider GetRequiredServiceProvider()
        {
            return _serviceProvider ?? throw new InvalidOperationException("Service provider has not been initialized.");
        }

        public static T? TryGetService<T>() where T : class
        {
            return _serviceProvider?.GetService(typeof(T)) as T;
        }
    }
}
