using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Reflection;

namespace SolManConnector
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers all implemented types from all classes which inherits given type T.
        /// </summary>
        /// <typeparam name="T">Type which is inherited by other classes.</typeparam>
        /// <param name="services"><see cref="IServiceCollection"/>.</param>
        /// <param name="assemblies">Assemblies in which search for classes for injection registration.</param>
        /// <param name="lifetime">Service life time.</param>
        public static void RegisterAllTypes<T>(this IServiceCollection services, Assembly[] assemblies,
            ServiceLifetime lifetime = ServiceLifetime.Transient)
        {
            // Only types that implement T as an interface are picked up; a class that merely
            // derives from a base class T is never registered. Each match becomes its own
            // descriptor for T, so resolving IEnumerable<T> yields all of them, while a single T
            // resolves to the last one added. Abstract types and interfaces extending T can't be
            // created, so they are left out.
            var typesFromAssemblies = assemblies.SelectMany(a =>
                a.DefinedTypes.Where(x => !x.IsAbstract && x.GetInterfaces().Contains(typeof(T))));

            foreach (var type in typesFromAssemblies)
                services.Add(new ServiceDescriptor(typeof(T), type.AsType(), lifetime));
        }
    }
}
