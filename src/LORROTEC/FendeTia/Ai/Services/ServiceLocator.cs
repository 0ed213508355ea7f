/*
 * Registers services by type and resolves them on request, with save-game support. A service is
 * held either as a singleton, initialized on its first lookup, or as a factory that builds and
 * initializes a new object on every lookup. StoreReferences resolves every registration, keeps the
 * serializable singletons in servicesStore, and indexes holders by runtime type.
 * DeserializeCreator then uses that index to hand the serializer existing service instances, so
 * its static locator must be assigned first.
 */
using System;
using System.Collections.Generic;
using Serialization;

namespace LORROTEC.FendeTia.Ai.Services
{
    [SaveGameSerialize]
    public class ServiceLocator: IServiceCreator, IServiceLocator
    {
        /// <summary>
        /// Keyed by the registration type, which for AddType&lt;T1, T2&gt; is T1 rather than the
        /// implementation.
        /// </summary>
        [DoNotSerialize]
        readonly Dictionary<Type, IReferenceHolder> _services = new Dictionary<Type, IReferenceHolder>();
        /// <summary>
        /// Keyed by the runtime type of each resolved service. It is filled only by
        /// StoreReferences.
        /// </summary>
        [DoNotSerialize]
        readonly Dictionary<Type, IReferenceHolder> servicesByType = new Dictionary<Type, IReferenceHolder>();

        [Serialize]
        readonly List<object> servicesStore = new List<object>();

        public bool IsDeserialization()        
        {
            return LevelSerializer.IsDeserializing;
        }

        /// <summary>
        /// Matches T exactly, with no base-type fallback. A factory registration yields a new
        /// object on each call.
        /// </summary>
        public T FindService<T>()
        {
            IReferenceHolder holder;
            Type key = typeof(T);

            if (!_services.TryGetValue(key, out holder))
            {
                throw new ServiceLocatorException("Service " + key.Name + " not found!");
            }

            return (T) holder.GetReference(this);
        }

        public object FindServiceByType(Type type)
        {
            IReferenceHolder holder;

            // Empty until StoreReferences has run.
            if (!servicesByType.TryGetValue(type, out holder))
            {
                throw new ServiceLocatorException("Service " + type.Name + " not found!");
            }

            return holder.GetReference(this);
        }

        /// <summary>
        /// A type can be registered only once. A second registration throws whichever holder kind
        /// the first used.
        /// </summary>
        public void AddSingleton<T>(T service)
        {
            Type key = typeof(T);

            if (_services.ContainsKey(key))
            {
                throw new ServiceLocatorException("Service " + key.Name + " already registered!");
            }

            _services.Add(key, new SingletonHolder<T>(service));
        }

        public void AddType<T>() where T : new()
        {
            Type key = typeof(T);

            if (_services.ContainsKey(key))
            {
                throw new ServiceLocatorException("Service " + key.Name + " already registered!");
            }

            _services.Add(key, new InstanceFactory<T>());
        }

        /// <summary>
        /// Registers T2 under T1. For example, AddType&lt;IPathBuilder, PathBuilder&gt;() would
        /// make each FindService&lt;IPathBuilder&gt;() return a new PathBuilder.
        /// </summary>
        public void AddType<T1, T2>() where T2 : T1, new()
        {
            Type key = typeof(T1);

            if (_services.ContainsKey(key))
            {
                throw new ServiceLocatorException("Service " + key.Name + " already registered!");
            }

            _services.Add(key, new InstanceFactory<T2>());
        }

        /// <summary>
        /// Resolving every holder here runs pending singleton Inits and builds a throwaway factory
        /// object to learn its type. Dictionary.Add throws if two registrations yield the same
        /// runtime type.
        /// </summary>
        public void StoreReferences()
        {
            servicesStore.Clear();
            servicesByType.Clear();

            foreach (var kvp in _services)
            {
                var service = kvp.Value.GetReference(this);
                if (kvp.Value.IsSerializable())
                {
                    servicesStore.Add(service);
                }
                servicesByType.Add(service.GetType(), kvp.Value);
            }
        }

        /// <summary>
        /// The stored instance gets Init only once, on its first GetReference. Instances that are
        /// not IInitializableService count as initialized from the start.
        /// </summary>
        public class SingletonHolder<T>: IReferenceHolder
        {
            private bool _inited;
            private T _instance;

            public SingletonHolder(T instance)
            {
                _instance = instance;
                _inited = !(instance is IInitializableService);
            }

            public object GetReference(IServiceLocator locator)
            {
                if (!_inited)
                {
                    (_instance as IInitializableService).Init(locator);
                    _inited = true;
                }
                return _instance;
            }

            public bool IsSerializable()
            {
                return _instance is IServiceCreator;
            }
        }

        /// <summary>
        /// Each GetReference builds and initializes a new T, so nothing from a factory is kept or
        /// saved.
        /// </summary>
        public class InstanceFactory<T>: IReferenceHolder where T : new()
        {
            public InstanceFactory()
            {
            }

            public object GetReference(IServiceLocator locator)
            {
                var obj = new T();
                (obj as IInitializableService)?.Init(locator);
                return obj;
            }

            public bool IsSerializable()
            {
                return false;
            }
        }

        private interface IReferenceHolder
        {
            object GetReference(IServiceLocator locator);
            bool IsSerializable();
        }

        [Serialization.CreatorForInterface(typeof(IServiceCreator))]
        public class DeserializeCreator: Serialization.ICreateObject
        {
            public static ServiceLocator locator;

            public object Create(Type itemType)
            {
                if (itemType == typeof(ServiceLocator))
                    return locator;
                return locator.FindServiceByType(itemType);
            }
        }
    }
}
