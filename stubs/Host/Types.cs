// Stand-in for the host platform (an in-memory item model): item types, their property types
// and operations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Extensibility;
using TELVEVIO.InfoPlatform.Core.Subscription;

namespace TELVEVIO.InfoPlatform.Core
{
    public interface IPhysicalFqn
    {
        string PhysicalFqn { get; }
    }

    public interface IItemType : IPhysicalFqn
    {
        string Name { get; }

        /// <summary>Own and inherited property types, by case-insensitive name.</summary>
        IReadOnlyDictionary<string, IPropertyType> PropertyTypes { get; }

        /// <summary>Own and inherited operations, by case-insensitive name.</summary>
        IReadOnlyDictionary<string, IOperationType> Operations { get; }

        IItem CreateItem(IProperty parent, string name, string displayName = null, string description = null, NamedValueBag info = null);

        /// <summary>Creates the item in the parent's default collection (a folder's children).</summary>
        IItem CreateItem(IItem parent, string name, string displayName = null, string description = null, NamedValueBag info = null);

        void SetIcon(StockImageEnum icon);
        T CreatePropertyType<T>(string name, object defaultValue = null) where T : IPropertyType;
        void SetDefaultProperty(IPropertyType propertyType);
        IOperationType CreateOperation(string name);

        /// <summary>The handler gets Created/Changed messages for items of this type (or a derived type).</summary>
        void Subscribe(Func<IItemEventMessage, Task<bool>> handler);
    }

    public enum StockImageEnum
    {
        None,
        PackageIcon,
        NVSIcon,
        Folder,
        FolderOpen,
        FolderPage
    }

    public interface IPropertyType
    {
        string Name { get; }
        string Description { get; set; }
        object DefaultValue { get; }
    }

    public interface IStringPropertyType : IPropertyType { }
    public interface IInt32PropertyType : IPropertyType { }
    public interface IInt64PropertyType : IPropertyType { }
    public interface IBooleanPropertyType : IPropertyType { }

    public interface ICollectionPropertyType : IPropertyType
    {
        ICollectionDataType CollectionDataType { get; }
    }

    public interface ICollectionDataType
    {
        IItemType TargetItemType { get; set; }
    }

    public enum ParameterDirection
    {
        In,
        Out,
        InOut
    }

    public interface IParameterType
    {
        ParameterDirection Direction { get; set; }
    }

    public interface IStringParameterType : IParameterType { }
    public interface IBooleanParameterType : IParameterType { }
    public interface IInt32ParameterType : IParameterType { }
    public interface IInt64ParameterType : IParameterType { }

    public interface IOperationType
    {
        string Name { get; }
        string Description { get; set; }
        T CreateParameterType<T>(string name) where T : IParameterType;
    }

    /// <summary>The type registry. A type's PhysicalFqn is <c>package:name</c>.</summary>
    public static class ItemType
    {
        public static string GetFqn(string typeName, string packageName) => packageName + ":" + typeName;

        public static IItemType Get(string typeName, string packageName) => Model.FindType(GetFqn(typeName, packageName));

        public static IItemType Create(string typeName, string packageName) =>
            Create(typeName, packageName, new List<IItemType>());

        public static IItemType Create(string typeName, string packageName, IItemType baseType) =>
            Create(typeName, packageName, new List<IItemType> { baseType });

        public static IItemType Create(string typeName, string packageName, List<IItemType> baseTypes)
        {
            var type = new ItemTypeNode(typeName, packageName, baseTypes.Cast<ItemTypeNode>().ToList());
            lock (Model.Sync)
            {
                if (Model.Types.ContainsKey(type.PhysicalFqn))
                {
                    throw new InvalidOperationException($"Item type '{type.PhysicalFqn}' exists already");
                }

                Model.Types.Add(type.PhysicalFqn, type);
            }

            return type;
        }
    }

    /// <summary>The types Host.Start creates (package "System").</summary>
    public static class WellKnownItemTypes
    {
        public const string Package = "System";
        public static IItemType Object => ItemType.Get("Object", Package);
        public static IItemType Folder => ItemType.Get("Folder", Package);
        public static IItemType String => ItemType.Get("String", Package);
        public static IItemType Int16 => ItemType.Get("Int16", Package);
        public static IItemType Boolean => ItemType.Get("Boolean", Package);
        public static IItemType ApplicationsBase => ItemType.Get("ApplicationsBase", Package);
    }

    internal sealed class ItemTypeNode : IItemType, IItemTypeSystemAccess
    {
        internal readonly List<ItemTypeNode> Bases;
        internal readonly List<IPropertyType> OwnProperties = new List<IPropertyType>();
        internal readonly List<OperationTypeNode> OwnOperations = new List<OperationTypeNode>();
        internal readonly List<Func<IItemEventMessage, Task<bool>>> Handlers = new List<Func<IItemEventMessage, Task<bool>>>();
        internal string DefaultPropertyName;
        internal bool HoldsChildren; // set on the Folder type: its items hold children directly

        internal ItemTypeNode(string name, string packageName, List<ItemTypeNode> bases)
        {
            Name = name;
            PhysicalFqn = ItemType.GetFqn(name, packageName);
            Bases = bases;
        }

        public string Name { get; }
        public string PhysicalFqn { get; }

        public event EventHandler<BeforeItemDeletedEventArgs> BeforeItemDeleted;

        public IReadOnlyDictionary<string, IPropertyType> PropertyTypes
        {
            get
            {
                lock (Model.Sync)
                {
                    var result = new Dictionary<string, IPropertyType>(StringComparer.OrdinalIgnoreCase);
                    foreach (var propertyType in AllPropertyTypes())
                        if (!result.ContainsKey(propertyType.Name)) result.Add(propertyType.Name, propertyType);
                    return result;
                }
            }
        }

        public IReadOnlyDictionary<string, IOperationType> Operations
        {
            get
            {
                lock (Model.Sync)
                {
                    var result = new Dictionary<string, IOperationType>(StringComparer.OrdinalIgnoreCase);
                    foreach (var type in Chain().Reverse())
                        foreach (var operation in type.OwnOperations) result[operation.Name] = operation;
                    return result;
                }
            }
        }

        public IItem CreateItem(IProperty parent, string name, string displayName = null, string description = null, NamedValueBag info = null) =>
            Model.CreateItem((PropertyNode)parent, this, name, displayName, description, info);

        public IItem CreateItem(IItem parent, string name, string displayName = null, string description = null, NamedValueBag info = null) =>
            Model.CreateItem(((ItemNode)parent).DefaultCollection, this, name, displayName, description, info);

        /// <summary>The host shows the icon; there is nothing to show here.</summary>
        public void SetIcon(StockImageEnum icon)
        {
        }

        public T CreatePropertyType<T>(string name, object defaultValue = null) where T : IPropertyType
        {
            IPropertyType propertyType = typeof(ICollectionPropertyType).IsAssignableFrom(typeof(T))
                ? (IPropertyType)new CollectionPropertyTypeNode(name)
                : new PropertyTypeNode(name, defaultValue, typeof(T));
            lock (Model.Sync)
            {
                OwnProperties.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                OwnProperties.Add(propertyType);
            }

            return (T)propertyType;
        }

        public void SetDefaultProperty(IPropertyType propertyType) => DefaultPropertyName = propertyType.Name;

        public IOperationType CreateOperation(string name)
        {
            var operation = new OperationTypeNode(name);
            lock (Model.Sync)
            {
                OwnOperations.RemoveAll(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
                OwnOperations.Add(operation);
            }

            return operation;
        }

        public void Subscribe(Func<IItemEventMessage, Task<bool>> handler)
        {
            lock (Model.Sync) Handlers.Add(handler);
        }

        public override string ToString() => PhysicalFqn;

        /// <summary>This type, then its base types (depth first).</summary>
        internal IEnumerable<ItemTypeNode> Chain()
        {
            var result = new List<ItemTypeNode> { this };
            foreach (var baseType in Bases)
                foreach (var type in baseType.Chain())
                    if (!result.Contains(type)) result.Add(type);
            return result;
        }

        /// <summary>Base types' property types first, then this type's.</summary>
        internal IEnumerable<IPropertyType> AllPropertyTypes()
        {
            var result = new List<IPropertyType>();
            foreach (var baseType in Bases) result.AddRange(baseType.AllPropertyTypes());
            result.AddRange(OwnProperties);
            return result;
        }

        internal IPropertyType FindPropertyType(string name) =>
            AllPropertyTypes().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        internal bool IsFolder => Chain().Any(t => t.HoldsChildren);

        internal string DefaultName => Chain().Select(t => t.DefaultPropertyName).FirstOrDefault(n => n != null);

        internal void RaiseBeforeItemDeleted(IItem item) => BeforeItemDeleted?.Invoke(this, new BeforeItemDeletedEventArgs(item));
    }

    internal sealed class PropertyTypeNode : IStringPropertyType, IInt32PropertyType, IInt64PropertyType, IBooleanPropertyType
    {
        private readonly Type _valueType;

        internal PropertyTypeNode(string name, object defaultValue, Type kind = null)
        {
            Name = name;
            DefaultValue = defaultValue;
            _valueType = kind == typeof(IInt32PropertyType) ? typeof(int)
                : kind == typeof(IInt64PropertyType) ? typeof(long)
                : kind == typeof(IBooleanPropertyType) ? typeof(bool) : null;
        }

        /// <summary>
        /// A value for an Int32, Int64 or Boolean property is held as that type, as the host holds
        /// it (e.g. a ushort or a long read from a package becomes an int); a value that does not
        /// convert, and any value of other properties, is held as given.
        /// </summary>
        internal object Coerce(object value)
        {
            if (_valueType == null || !(value is IConvertible) || value.GetType() == _valueType) return value;
            try
            {
                return Convert.ChangeType(value, _valueType, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return value;
            }
        }

        public string Name { get; }
        public string Description { get; set; }
        public object DefaultValue { get; }
    }

    internal sealed class CollectionPropertyTypeNode : ICollectionPropertyType, ICollectionDataType
    {
        internal CollectionPropertyTypeNode(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Description { get; set; }
        public object DefaultValue => null;
        public ICollectionDataType CollectionDataType => this;
        public IItemType TargetItemType { get; set; }
    }

    internal sealed class OperationTypeNode : IOperationType, IOperation
    {
        internal OperationTypeNode(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Description { get; set; }

        public T CreateParameterType<T>(string name) where T : IParameterType
        {
            return (T)(IParameterType)new ParameterTypeNode();
        }
    }

    internal sealed class ParameterTypeNode : IStringParameterType, IBooleanParameterType, IInt32ParameterType, IInt64ParameterType
    {
        public ParameterDirection Direction { get; set; }
    }
}
