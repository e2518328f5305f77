// Stand-in for GalaSoft.MvvmLight.Ioc (MvvmLight's SimpleIoc), which no registry serves for this target: a container of one
// instance per registered type, made by its factory at the first GetInstance.
using System;
using System.Collections.Generic;

namespace GalaSoft.MvvmLight.Ioc
{
    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }

    public class SimpleIoc
    {
        public static SimpleIoc Default { get; } = new SimpleIoc();

        private readonly Dictionary<Type, Func<object>> m_factories = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public void Register<TClass>(Func<TClass> factory) where TClass : class
        {
            lock (m_factories) m_factories[typeof(TClass)] = factory;
        }

        /// <summary>The instance of the registered type; like MvvmLight's, throws when the type was not registered.</summary>
        public TService GetInstance<TService>()
        {
            lock (m_factories)
            {
                if (!m_instances.TryGetValue(typeof(TService), out object instance))
                {
                    if (!m_factories.TryGetValue(typeof(TService), out var factory))
                        throw new ActivationException("Type not found in cache: " + typeof(TService).FullName + ".");
                    m_instances[typeof(TService)] = instance = factory();
                }
                return (TService)instance;
            }
        }
    }
}
