// Stand-in for the host platform (an in-memory item model): operations, request handlers, the
// plug-in interface and the system start event.
using System;
using System.Collections.Generic;
using System.Linq;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;

namespace TELVEVIO.InfoPlatform.Core
{
    public interface IOperation
    {
        string Name { get; }
    }

    public interface IOperationResult
    {
        IOperation Operation { get; }
        object ReturnValue { get; }
        NamedValueBag OutParameterValues { get; }
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult(IOperation operation, object returnValue, NamedValueBag outParameterValues = null)
        {
            Operation = operation;
            ReturnValue = returnValue;
            OutParameterValues = outParameterValues;
        }

        public IOperation Operation { get; }
        public object ReturnValue { get; }
        public NamedValueBag OutParameterValues { get; }
    }
}

namespace TELVEVIO.InfoPlatform.Core.Plugin.Extensibility
{
    public interface IOperationRequestHandler
    {
        Guid InstanceId { get; set; }

        /// <summary>Returns null when the handler does not handle the request.</summary>
        IOperationResult Invoke(IItem requestHandlingItem, IItem targetItem, IOperation operation, NamedValueBag parameterValues);
    }
}

namespace TELVEVIO.InfoPlatform.Core.Plugin
{
    public interface IModelPlugin : IDisposable
    {
        void LoadParameters(NamedValueBag runtimeParameters);
        void OnLoadTypeSystem();
        void OnLoadItems();
    }

    public enum RequestHandlerLifetime
    {
        SingleInstance,
        Transient
    }

    public static class PluginGlobals
    {
        public static PluginProvider Provider { get; } = new PluginProvider();
    }

    public sealed class PluginProvider
    {
        public RequestHandlerRegistry RequestHandlerRegistry { get; } = new RequestHandlerRegistry();
    }

    /// <summary>Handler types registered per item type FQN.</summary>
    public sealed class RequestHandlerRegistry
    {
        private sealed class Registration
        {
            public string ItemTypeFqn;
            public Type HandlerType;
            public RequestHandlerLifetime Lifetime;
            public IOperationRequestHandler Instance;
        }

        private readonly List<Registration> _registrations = new List<Registration>();

        public void Register<T>(string itemTypeFqn, Type handlerType, RequestHandlerLifetime lifetime) where T : class
        {
            lock (_registrations)
            {
                _registrations.Add(new Registration { ItemTypeFqn = itemTypeFqn, HandlerType = handlerType, Lifetime = lifetime });
            }
        }

        /// <summary>
        /// The handlers registered for the item's type and its base types. A SingleInstance
        /// handler is made once; a Transient one is made on every call.
        /// </summary>
        public IEnumerable<IOperationRequestHandler> GetHandlers(IItem item)
        {
            var handlers = new List<IOperationRequestHandler>();
            lock (_registrations)
            {
                foreach (var type in ((ItemTypeNode)item.ItemType).Chain())
                {
                    foreach (var registration in _registrations.Where(r => string.Equals(r.ItemTypeFqn, type.PhysicalFqn, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (registration.Lifetime == RequestHandlerLifetime.Transient)
                        {
                            handlers.Add(Make(registration.HandlerType));
                        }
                        else
                        {
                            handlers.Add(registration.Instance ?? (registration.Instance = Make(registration.HandlerType)));
                        }
                    }
                }
            }

            return handlers;
        }

        /// <summary>
        /// Invokes the operation on the target (which is also the request-handling item) through
        /// the first handler that returns a result; null when none does.
        /// </summary>
        public IOperationResult Invoke(IItem target, string operationName, NamedValueBag parameters)
        {
            var operation = target.ItemType.Operations.TryGetValue(operationName, out var declared)
                ? (IOperation)declared
                : new OperationTypeNode(operationName);
            foreach (var handler in GetHandlers(target))
            {
                var result = handler.Invoke(target, target, operation, parameters ?? new NamedValueBag());
                if (result != null) return result;
            }

            return null;
        }

        internal void Clear()
        {
            lock (_registrations) _registrations.Clear();
        }

        private static IOperationRequestHandler Make(Type handlerType)
        {
            var handler = (IOperationRequestHandler)Activator.CreateInstance(handlerType);
            handler.InstanceId = Guid.NewGuid();
            return handler;
        }
    }

    public static class SystemLoader
    {
        public static event Action OnSystemStarted;

        /// <summary>Raises OnSystemStarted (what the host does once every plug-in has loaded its items).</summary>
        public static void RaiseSystemStarted() => OnSystemStarted?.Invoke();

        internal static void Clear() => OnSystemStarted = null;
    }
}
