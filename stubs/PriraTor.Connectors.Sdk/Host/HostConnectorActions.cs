// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the host's register of a connector's
// actions, each found by its interface and its [ActionDescriptor] id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PriraTor.Connectors.Sdk.Client.Actions;

namespace PriraTor.Connectors.Sdk.Client
{
    public class HostConnectorActions : IConnectorActions
    {
        private readonly List<(Type Interface, ActionDescriptorAttribute Descriptor, Func<object> Factory)> _registrations =
            new List<(Type Interface, ActionDescriptorAttribute Descriptor, Func<object> Factory)>();

        public void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : class, TInterface
        {
            var descriptor = typeof(TImplementation).GetCustomAttribute<ActionDescriptorAttribute>()
                ?? throw new ArgumentException($"{typeof(TImplementation).Name} has no [ActionDescriptor]");
            _registrations.Add((typeof(TInterface), descriptor, factory));
        }

        public T Create<T>(string id) where T : class
        {
            var registration = _registrations.FirstOrDefault(r => r.Interface == typeof(T) && r.Descriptor.Id == id);
            if (registration.Factory == null)
            {
                throw new KeyNotFoundException($"No {typeof(T).Name} action with id '{id}'");
            }
            return (T)registration.Factory();
        }
    }
}
