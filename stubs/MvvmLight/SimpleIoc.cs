// Stand-in for GalaSoft MvvmLight (not served by any registry): only the members CydeTro calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommonServiceLocator;

namespace GalaSoft.MvvmLight.Ioc
{
    /// <summary>Marks the constructor SimpleIoc uses when a class has several.</summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class PreferredConstructorAttribute : Attribute { }

    /// <summary>A container of registered classes, each created once (its constructor's parameters resolved from the container).</summary>
    public class SimpleIoc : IServiceLocator
    {
        public static SimpleIoc Default { get; } = new SimpleIoc();

        readonly Dictionary<Type, ConstructorInfo> constructors = new Dictionary<Type, ConstructorInfo>();
        readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void Register<TClass>() where TClass : class
        {
            lock (constructors)
            {
                if (constructors.ContainsKey(typeof(TClass))) throw new InvalidOperationException("Type already registered: " + typeof(TClass));
                constructors[typeof(TClass)] = PickConstructor(typeof(TClass));
            }
        }

        static ConstructorInfo PickConstructor(Type type)
        {
            var ctors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            if (ctors.Length == 1) return ctors[0];
            var preferred = ctors.Where(c => c.IsDefined(typeof(PreferredConstructorAttribute), false)).ToArray();
            if (preferred.Length == 1) return preferred[0];
            throw new ActivationException(ctors.Length == 0
                ? "No public constructor in " + type
                : "Several public constructors in " + type + " and not exactly one marked [PreferredConstructor]");
        }

        public object GetInstance(Type serviceType)
        {
            ConstructorInfo ctor;
            lock (constructors)
            {
                if (instances.TryGetValue(serviceType, out var existing)) return existing;
                if (!constructors.TryGetValue(serviceType, out ctor)) throw new ActivationException("Type not registered: " + serviceType);
            }
            var args = ctor.GetParameters().Select(p => GetInstance(p.ParameterType)).ToArray();
            var created = ctor.Invoke(args);
            lock (constructors)
            {
                if (instances.TryGetValue(serviceType, out var raced)) return raced;
                instances[serviceType] = created;
            }
            return created;
        }

        public object GetInstance(Type serviceType, string key) => GetInstance(serviceType);

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            bool registered;
            lock (constructors) registered = constructors.ContainsKey(serviceType);
            return registered ? new[] { GetInstance(serviceType) } : new object[0];
        }

        public TService GetInstance<TService>() => (TService)GetInstance(typeof(TService));

        public TService GetInstance<TService>(string key) => (TService)GetInstance(typeof(TService), key);

        public IEnumerable<TService> GetAllInstances<TService>() => GetAllInstances(typeof(TService)).Cast<TService>();

        public object GetService(Type serviceType)
        {
            bool registered;
            lock (constructors) registered = constructors.ContainsKey(serviceType);
            return registered ? GetInstance(serviceType) : null;
        }
    }
}
